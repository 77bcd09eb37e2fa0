using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Configuration;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Annotations;
using System.Linq;
using System.Web;
using Microsoft.AspNet.Identity.EntityFramework;
using DraroTra.EFModels;
using DraroTra.EFModels.Azure;
using DraroTra.EFModels.ExperienceData;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FileConversion.Materials;
using DraroTra.EFModels.Licensing;
using DraroTra.EFModels.Licensing.UserBased;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.EFModels.OrganizationalTag;
using DraroTra.EFModels.QrCodes;
using DraroTra.EFModels.ScheduledReprocessing;
using DraroTra.EFModels.Teamcenter;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.EFModels.UsageLogging;
using DraroTra.EFModels.WebData;
using DraroTra.Models;

namespace DraroTra.EFContext.Application
{
    /// <summary>
    /// ApplicationDbContext provides database mapping from models to database tables.
    /// </summary>
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        /// <summary>
        /// Constructs an ApplicationDbContext object.
        /// </summary>
        public ApplicationDbContext() : base("DefaultConnection", false)
        {
            // This sets the command timeout in seconds. Each command on this context fails after
            // 30 seconds without a result, for example a slow query over a large table.
            Database.CommandTimeout = 30;

            var connectionSettings = ConfigurationManager.ConnectionStrings["DefaultConnection"];
            // The constructor tolerates a missing "DefaultConnection" entry here and leaves the
            // connection string unchanged.
            if (connectionSettings != null && connectionSettings.ProviderName == "System.Data.SQLite")
            {
                // Every backslash in the whole SQLite connection string becomes a forward slash.
                // For example, "Data Source=C:\data\app.db" becomes "Data Source=C:/data/app.db".
                // Backslashes in other settings of the string are rewritten too.
                string newConnectionString = Database.Connection.ConnectionString.Replace('\\', '/');
                Database.Connection.ConnectionString = newConnectionString;
            }
        }

        /// <summary>
        /// Skips entity validation until the application is ready.
        /// </summary>
        /// <param name="dbEntityEntry"></param>
        /// <returns></returns>
        protected override bool ShouldValidateEntity(DbEntityEntry dbEntityEntry)
        {
            if (!Global.ApplicationReady)
            {
                return false;
            }
            return base.ShouldValidateEntity(dbEntityEntry);
        }
        #region DbSets
        /// <summary>
        /// UserProfiles data mapping.
        /// </summary>
        public DbSet<UserProfile> UserProfiles { get; set; } 
        /// <summary>
        /// Folders data mapping.
        /// </summary>
        public DbSet<EFModels.FolderStructure.Folder> Folders { get; set; }
        /// <summary>
        /// FolderContents data mapping.
        /// </summary>
        public DbSet<EFModels.FolderStructure.FolderContent> FolderContents { get; set; }
        /// <summary>
        /// FolderUserPermissions data mapping.
        /// </summary>
        public DbSet<EFModels.FolderStructure.FolderUserPermission> FolderUserPermissions { get; set; }

        /// <summary>
        /// FolderVisibilityPermissions data mapping.
        /// </summary>
        public DbSet<EFModels.FolderStructure.FolderVisibilityPermission> FolderVisibilityPermissions { get; set; }
        /// <summary>
        /// Organizational tag keys data mapping.
        /// </summary>
        public DbSet<TagKey> TagKeys { get; set; }
        /// <summary>
        /// Organizational tag values data mapping.
        /// </summary>
        public DbSet<TagValue> TagValues { get; set; }
        /// <summary>
        /// ConversionLog data mapping.
        /// </summary>
        public DbSet<FileConversionLog> ConversionLogs { get; set; }
        /// <summary>
        /// TpmInputInfo data mapping.
        /// </summary>
        public DbSet<TpmInputInfo> TpmInputInfo { get; set; }
        /// <summary>
        /// UploadedFiles data mapping.
        /// </summary>
        public DbSet<UploadedFile> UploadedFiles { get; set; }
        /// <summary>
        /// UploadedFileChunks data mapping.
        /// </summary>
        public DbSet<UploadedFileChunk> UploadedFileChunks { get; set; }
        /// <summary>
        /// ModelFiles data mapping.
        /// </summary>
        public DbSet<ModelFile> ModelFiles { get; set; }
        /// <summary>
        /// ModelExperiences data mapping.
        /// </summary>
        public DbSet<ModelExperience> ModelExperiences { get; set; }
        /// <summary>
        /// ModelRendererRecommendation data mapping.
        /// </summary>
        public DbSet<ModelRendererRecommendation> ModelRendererRecommendations { get; set; }
        /// <summary>
        /// ModelPlaceholders data mapping.
        /// </summary>
        public DbSet<ModelPlaceholder> ModelPlaceholders { get; set; }
        /// <summary>
        /// Model Tags data mapping.
        /// </summary>
        public DbSet<ModelTag> ModelTags { get; set; }
        /// <summary>
        /// Renderer recommendations data mapping.
        /// </summary>
        public DbSet<RendererRecommendation> RendererRecommendations { get; set; }
        /// <summary>
        /// Default renderer recommendations data mapping.
        /// </summary>
        public DbSet<DefaultRendererRecommendation> DefaultRendererRecommendations { get; set; }
        /// <summary>
        /// Exprience files data mapping.
        /// </summary>
        public DbSet<ExperienceFile> ExperienceFiles { get; set; }

        /// <summary>
        /// Experience renderer recommendations data mapping.
        /// </summary>
        public DbSet<ExperienceRendererRecommendation> ExperienceRendererRecommendations { get; set; }

        /// <summary>
        /// Layout Experience Component count data mapping.
        /// </summary>
        public DbSet<LayoutExperienceComponentCount> LayoutExperienceComponentCounts { get; set; }

        /// <summary>
        /// Layout Experience Slice Component count data mapping.
        /// </summary>
        public DbSet<LayoutExperienceSliceComponentCount> LayoutExperienceSliceComponentCounts { get; set; }

        /// <summary>
        /// OutputFiles data mapping.
        /// </summary>
        public DbSet<OutputFile> OutputFiles { get; set; }
        /// <summary>
        /// ModelOutputs data mapping.
        /// </summary>
        public DbSet<ModelOutput> ModelOutputFiles { get; set; }
        /// <summary>
        /// ExperienceOutputs data mapping.
        /// </summary>
        public DbSet<ExperienceOutput> ExperienceOutputFiles { get; set; }
        /// <summary>
        /// ModelSliceOutputs data mapping.
        /// </summary>
        public DbSet<ModelSliceOutputs> ModelSliceOutputs { get; set; }
        /// <summary>
        /// NonProcFiles data mapping.
        /// </summary>
        public DbSet<NonProcFile> NonProcFiles { get; set; }
        /// <summary>
        /// NonProcFileProperties data mapping.
        /// </summary>
        public DbSet<NonProcFileProperty> NonProcFileProperties { get; set; }
        /// <summary>
        /// ModelNonProcFiles data mapping.
        /// </summary>
        public DbSet<ModelNonProcFile> ModelNonProcFiles { get; set; }
        /// <summary>
        /// AdvProcSettingFiles data mapping.
        /// </summary>
        public DbSet<AdvProcSettingFile> AdvProcSettingFiles { get; set; }
        /// <summary>
        /// ScanDataFiles data mapping.
        /// </summary>
        public DbSet<ScanDataFile> ScanDataFiles { get; set; }
        /// <summary>
        /// ScanDataFileProperties data mapping.
        /// </summary>
        public DbSet<ScanDataFileProperty> ScanDataFileProperties { get; set; }
        /// <summary>
        /// TemplateFiles data mapping.
        /// </summary>
        public DbSet<TemplateFile> TemplateFiles { get; set; }
        /// <summary>
        /// TemplateInstances data mapping.
        /// </summary>
        public DbSet<TemplateInstance> TemplateInstances { get; set; }
        /// <summary>
        /// TemplateInstanceFiles data mapping.
        /// </summary>
        public DbSet<TemplateInstanceFile> TemplateInstanceFiles { get; set; }
        /// <summary>
        /// GuideFiles data mapping.
        /// </summary>
        public DbSet<GuideFile> GuideFiles { get; set; }
        /// <summary>
        /// GuideRendererRecommendations data mapping.
        /// </summary>
        public DbSet<GuideRendererRecommendation> GuideRendererRecommendations { get; set; }
        /// <summary>
        /// GuideOwners data mapping.
        /// </summary>
        public DbSet<GuideOwner> GuideOwners { get; set; }
        /// <summary>
        /// ClientApplicationPreferences data mapping.
        /// </summary>
        public DbSet<ClientApplicationPreference> ClientApplicationPreferences { get; set; }
        /// <summary>
        /// TesSettings data mapping.
        /// </summary>
        public DbSet<TesSetting> TesSettings { get; set; }
        /// <summary>
        /// ExternalScenes data mapping.
        /// </summary>
        public DbSet<ExternalScene> ExternalScenes { get; set; }
        /// <summary>
        /// ExternalSceneAnchorPositions data mapping.
        /// </summary>
        public DbSet<ExternalSceneAnchorPosition> ExternalSceneAnchorPositions { get; set; }
        /// <summary>
        /// ExternalSceneRendererRecommendations data mapping.
        /// </summary>
        public DbSet<ExternalSceneRendererRecommendation> ExternalSceneRendererRecommendations { get; set; }
        /// <summary>
        /// DefaultMultiUserSessionSettings data mapping.
        /// </summary>
        public DbSet<DefaultMultiUserSessionSetting> DefaultMultiUserSessionSettings { get; set; }
        /// <summary>
        /// MultiUserSessionInstances data mapping.
        /// </summary>
        public DbSet<MultiUserSessionInstance> MultiUserSessionInstances { get; set; }
        /// <summary>
        /// MultiUserSessionComments data mapping.
        /// </summary>
        public DbSet<MultiUserSessionComment> MultiUserSessionComments { get; set; }
        /// <summary>
        /// MultiUserSessionEventLogs data mapping.
        /// </summary>
        public DbSet<MultiUserSessionEventLog> MultiUserSessionEventLogs { get; set; }
        /// <summary>
        /// MultiUserSessionRendererRecommendations data mapping.
        /// </summary>
        public DbSet<MultiUserSessionRendererRecommendation> MultiUserSessionRendererRecommendations { get; set; }
        /// <summary>
        /// MultiUserSessionInvitations data mapping.
        /// </summary>
        public DbSet<MultiUserSessionInvitation> MultiUserSessionInvitations { get; set; }
        /// <summary>
        /// MultiUserSessionSaves data mapping.
        /// </summary>
        public DbSet<MultiUserSessionSave> MultiUserSessionSaves { get; set; }
        /// <summary>
        /// Customers data mapping.
        /// </summary>
        public DbSet<Customer> Customers { get; set; }
        /// <summary>
        /// CustomerMachineLicences data mapping.
        /// </summary>
        public DbSet<CustomerMachineLicence> CustomerMachineLicences { get; set; }
        /// <summary>
        /// LicenseComponents data mapping.
        /// </summary>
        public DbSet<LicenseComponent> LicenseComponents { get; set; }
        /// <summary>
        /// Machines data mapping.
        /// </summary>
        public DbSet<Machine> Machines { get; set; }
        /// <summary>
        /// RegistrationRequests data mapping.
        /// </summary>
        public DbSet<RegistrationRequest> RegistrationRequests { get; set; }

        /// <summary>
        /// UserLicenseFeatureLimits data mapping.
        /// </summary>
        public DbSet<UserLicenseFeatureLimit> UserLicenseFeatureLimits { get; set; }

        /// <summary>
        /// WebData Categories data mapping.
        /// </summary>
        public DbSet<Category> Categories { get; set; }
        /// <summary>
        /// WebData CategoryItems data mapping.
        /// </summary>
        public DbSet<CategoryItem> CategoryItems { get; set; }
        /// <summary>
        /// WebData CategoryItemEnrollments data mapping.
        /// </summary>
        public DbSet<CategoryItemEnrollment> CategoryItemEnrollments { get; set; }
        /// <summary>
        /// WebData DataValues data mapping.
        /// </summary>
        public DbSet<DataValue> DataValues { get; set; }
        /// <summary>
        /// WebData Parts data mapping.
        /// </summary>
        public DbSet<Part> Parts { get; set; }
        /// <summary>
        /// WebData PartInstances data mapping.
        /// </summary>
        public DbSet<PartInstance> PartInstances { get; set; }
        /// <summary>
        /// WebData PartDataValueEnrollments data mapping.
        /// </summary>
        public DbSet<PartDataValueEnrollment> PartDataValueEnrollment { get; set; }
        /// <summary>
        /// WebData PartInstanceDataValueEnrollments data mapping.
        /// </summary>
        public DbSet<PartInstanceDataValueEnrollment> PartInstanceDataValueEnrollment { get; set; }
        /// <summary>
        /// ModelMetadata data mapping.
        /// </summary>
        public DbSet<ModelMetadataEntries> ModelMetadata { get; set; }
        /// <summary>
        /// ModelApplicationDatas data mapping.
        /// </summary>
        public DbSet<ModelApplicationData> ModelApplicationDatas { get; set; }
        /// <summary>
        /// LoggedEvents data mapping.
        /// </summary>
        public DbSet<LoggedEvent> LoggedEvents { get; set; }

        /// <summary>
        /// EmailNotificationLogs data mapping.
        /// </summary>
        public DbSet<EmailNotificationLog> EmailNotificationLogs { get; set; }
        /// <summary>
        /// TheoremCds data mapping.
        /// </summary>
        public DbSet<TheoremCd> TheoremCds { get; set; }
        /// <summary>
        /// TheoremConversions data mapping.
        /// </summary>
        public DbSet<TheoremConversion> TheoremConversions { get; set; }
        /// <summary>
        /// TheoremCdConversions data mapping.
        /// </summary>
        public DbSet<TheoremCdConversion> TheoremCdConversions { get; set; }
        /// <summary>
        /// TheoremConversionCdPreferences data mapping.
        /// </summary>
        public DbSet<TheoremConversionCdPreference> TheoremConversionCdPreferences { get; set; }
        /// <summary>
        /// TheoremFormatRevisionNames data mapping.
        /// </summary>
        public DbSet<TheoremFormatRevisionName> TheoremFormatRevisionNames { get; set; }
        /// <summary>
        /// CadApplications data mapping.
        /// </summary>
        public DbSet<CadApplication> CadApplications { get; set; }
        /// <summary>
        /// CadApplicationEnvVars data mapping.
        /// </summary>
        public DbSet<CadApplicationEnvironmentVariable> CadApplicationEnvVars { get; set; }
        /// <summary>
        /// TpmProcesses data mapping.
        /// </summary>
        public DbSet<TpmProcess> TpmProcesses { get; set; }
        /// <summary>
        /// TpmProcessConfigurations data mapping.
        /// </summary>
        public DbSet<TpmProcessConfiguration> TpmProcessConfigurations { get; set; }
        /// <summary>
        /// TpmProcessRequiredConversions data mapping.
        /// </summary>
        public DbSet<TpmProcessRequiredConversion> TpmProcessRequiredConversions { get; set; }

        /// <summary>
        /// MaterialMappings data mapping.
        /// </summary>
        public DbSet<MaterialMapping> MaterialMappings { get; set; }
        /// <summary>
        /// ApplicationMaterialDefinitions data mapping.
        /// </summary>
        public DbSet<ApplicationMaterialDefinition> ApplicationMaterialDefinitions { get; set; }
        /// <summary>
        /// ApplicationMaterialDefinitionProperties data mapping.
        /// </summary>
        public DbSet<ApplicationMaterialDefinitionProperty> ApplicationMaterialDefinitionProperties { get; set; }
        /// <summary>
        /// RemoteRendererConversionLogs data mapping.
        /// </summary>
        public DbSet<RemoteRendererConversionLog> RemoteRendererConversionLogs { get; set; }
        /// <summary>
        /// RemoteRenderableModels data mapping.
        /// </summary>
        public DbSet<RemoteRenderableModel> RemoteRenderableModels { get; set; }

        /// <summary>
        /// TeamcenterUserBlocklist data mapping.
        /// </summary>
        public DbSet<TeamcenterUserBlocklist> TeamcenterUserBlocklist { get; set; }
        /// <summary>
        /// TeamcenterUserIds data mapping.
        /// </summary>
        public DbSet<TeamcenterUserId> TeamcenterUserIds { get; set; }
        /// <summary>
        /// TeamcenterNodeSubscriptions data mapping.
        /// </summary>
        public DbSet<TeamcenterNodeSubscription> TeamcenterNodeSubscriptions { get; set; }
        /// <summary>
        /// TeamcenterNodeSubscriptionFileChanges data mapping.
        /// </summary>
        public DbSet<TeamcenterNodeSubscriptionFileChange> TeamcenterNodeSubscriptionFileChanges { get; set; }
        /// <summary>
        /// TeamcenterNodeSubscriptionFileProcessingSettings data mapping.
        /// </summary>
        public DbSet<TeamcenterNodeSubscriptionFileProcessingSettings> TeamcenterNodeSubscriptionFileProcessingSettings { get; set; }
        /// <summary>
        /// TeamcenterNodeDownloads data mapping.
        /// </summary>
        public DbSet<TeamcenterNodeDownload> TeamcenterNodeDownloads { get; set; }
        /// <summary>
        /// TeamcenterModels data mapping.
        /// </summary>
        public DbSet<TeamcenterModel> TeamcenterModels { get; set; }
        /// <summary>
        /// TeamcenterServerDefinitions data mapping.
        /// </summary>
        public DbSet<TeamcenterServerDefinition> TeamcenterServerDefinitions { get; set; }
        /// <summary>
        /// TeamcenterServerRootUids data mapping.
        /// </summary>
        public DbSet<TeamcenterServerRootUid> TeamcenterServerRootUids { get; set; }

        /// <summary>
        /// Scheduled reprocessing data mapping.
        /// </summary>
        public DbSet<FileReprocessingSchedule> FileReprocessingSchedules { get; set; }
        /// <summary>
        /// FileReprocessingScheduleModelRotations data mapping.
        /// </summary>
        public DbSet<FileReprocessingScheduleModelRotation> FileReprocessingScheduleModelRotations { get; set; }
        /// <summary>
        /// WeeklyScheduledTimes data mapping.
        /// </summary>
        public DbSet<WeeklyScheduleTime> WeeklyScheduledTimes { get; set; }
        /// <summary>
        /// 360ViewerFiles data mapping.
        /// </summary>
        public DbSet<_360ViewerFile> _360ViewerFiles { get; set; }

        /// <summary>
        /// UserPasswordHistory data mapping.
        /// </summary>
        public DbSet<UserPasswordHistory> UserPasswordHistory { get; set; }


        /// <summary>
        /// QrCodeImageTargets data mapping.
        /// </summary>
        public DbSet<QrCodeImageTarget> QrCodeImageTargets { get; set; }
        /// <summary>
        /// QrCodeImageTargetProperties data mapping.
        /// </summary>
        public DbSet<QrCodeImageTargetProperty> QrCodeImageTargetProperties { get; set; }
        #endregion

        /// <summary>
        /// Constructs a new ApplicationDbContext object
        /// </summary>
        /// <returns></returns>
        public static ApplicationDbContext Create()
        {
            // This returns a new, independent context each time, so callers own it and must
            // dispose it.
            return new ApplicationDbContext();
        }
        /// <summary>
        /// Overriden DbContext method. Maps from objects to tables.
        /// </summary>
        /// <param name="modelBuilder"></param>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Identity tables are mapped first so that the settings below can add to them or
            // override them. For a property, the configuration applied last wins.
            BaseOnModelCreating(modelBuilder);

            // This reads the provider again on every model build. A missing "DefaultConnection"
            // entry throws here, whereas the constructor tolerates one.
            String providerString = ConfigurationManager.ConnectionStrings["DefaultConnection"].ProviderName;
            // Only these two provider names get a custom initializer. Any other provider name
            // leaves the initializer as it was.
            switch (providerString)
            {
                case "System.Data.SQLite":
                    // The initializer receives the same modelBuilder, so it sees the configuration
                    // made in this method. OnModelCreating normally runs once per context type,
                    // because Entity Framework caches the built model, so this call is not
                    // repeated per instance.
                    Database.SetInitializer(new ApplicationDbInitializerSqlite(modelBuilder));
                    // SQLite has no datetime2 (the SQL Server type the attributes ask for): datetime holds the same values.
                    modelBuilder.Entity<RemoteRendererConversionLog>().Property(x => x.ArrSubmitDateTime).HasColumnType("datetime");
                    modelBuilder.Entity<RemoteRendererConversionLog>().Property(x => x.ArrCompletedDateTime).HasColumnType("datetime");
                    break;
                case "System.Data.SqlClient":
                    Database.SetInitializer(new ApplicationDbInitializerMssql(modelBuilder));
                    break;
            }

            // This convention lets column attributes on non-public members take effect. It must be
            // added before the model is finalised for it to apply.
            modelBuilder.Conventions.Add(new NonPublicColumnAttributeConvention());

            // UserName and Email become varchar instead of nvarchar. With the 256 length set in
            // BaseOnModelCreating, the unique UserNameIndex key stays small. Non-ASCII characters
            // in these values depend on the database collation.
            modelBuilder.Entity<ApplicationUser>().Property(u => u.UserName).IsUnicode(false);
            modelBuilder.Entity<ApplicationUser>().Property(u => u.Email).IsUnicode(false);

            // This runs after BaseOnModelCreating, so it replaces the 256 set there. Role names
            // end up limited to 255 characters. Moving this line above line 489 would let the 256
            // win instead.
            modelBuilder.Entity<IdentityRole>().Property(r => r.Name).HasMaxLength(255);

            // Explicit keys keep each entity's primary key on Id even if its Id property is named
            // or typed so that the convention would not pick it.
            modelBuilder.Entity<EFModels.FolderStructure.Folder>().HasKey(i => i.Id);
            modelBuilder.Entity<EFModels.FolderStructure.FolderContent>().HasKey(i => i.Id);
            modelBuilder.Entity<FileConversionLog>().HasKey(i => i.Id);
            modelBuilder.Entity<UploadedFile>().HasKey(i => i.Id);
            modelBuilder.Entity<ExperienceFile>().HasKey(i => i.Id);
            modelBuilder.Entity<ModelExperience>().HasKey(i => i.Id);
            modelBuilder.Entity<RendererRecommendation>().HasKey(i => i.Id);
            modelBuilder.Entity<ModelRendererRecommendation>().HasKey(i => i.Id);
            modelBuilder.Entity<Customer>().HasKey(i => i.Id);
            modelBuilder.Entity<CustomerMachineLicence>().HasKey(i => i.Id);
            modelBuilder.Entity<LicensableFeature>().HasKey(i => i.Id);
            modelBuilder.Entity<LicenseComponent>().HasKey(i => i.Id);
            modelBuilder.Entity<Machine>().HasKey(i => i.Id);
            modelBuilder.Entity<RegistrationRequest>().HasKey(i => i.Id);
            modelBuilder.Entity<LoggedEvent>().HasKey(i => i.Id);
            modelBuilder.Entity<TheoremCd>().HasKey(i => i.Id);
            modelBuilder.Entity<TheoremConversion>().HasKey(i => i.Id);
            modelBuilder.Entity<TheoremCdConversion>().HasKey(i => i.Id);
            modelBuilder.Entity<TheoremConversionCdPreference>().HasKey(i => i.Id);
            modelBuilder.Entity<CadApplication>().HasKey(i => i.Id);
            modelBuilder.Entity<CadApplicationEnvironmentVariable>().HasKey(i => i.Id);
            modelBuilder.Entity<TpmProcess>().HasKey(i => i.Id);
            modelBuilder.Entity<TpmProcessRequiredConversion>().HasKey(i => i.Id);
            modelBuilder.Entity<Category>().HasKey(i => i.Id);
            modelBuilder.Entity<CategoryItem>().HasKey(i => i.Id);
            modelBuilder.Entity<CategoryItemEnrollment>().HasKey(i => i.Id);
            modelBuilder.Entity<DataValue>().HasKey(i => i.Id);
            modelBuilder.Entity<Part>().HasKey(i => i.Id);
            modelBuilder.Entity<PartDataValueEnrollment>().HasKey(i => i.Id);
            modelBuilder.Entity<PartInstance>().HasKey(i => i.Id);
            modelBuilder.Entity<PartInstanceDataValueEnrollment>().HasKey(i => i.Id);
            modelBuilder.Entity<TeamcenterNodeSubscription>().HasKey(i => i.Id);
            modelBuilder.Entity<TeamcenterNodeSubscriptionFileProcessingSettings>().HasKey(i => i.Id);

            // For RegistrationRequest, the database assigns the Id and Entity Framework reads it
            // back after insert. Any Id set in code is not sent.
            modelBuilder.Entity<RegistrationRequest>()
                .Property(a => a.Id)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            // The same identity intent is also recorded as a raw column annotation. Both settings
            // are paired here and for DataValue below, so they should be changed together.
            modelBuilder.Entity<RegistrationRequest>()
                .Property(a => a.Id)
                .HasColumnAnnotation("StoreGeneratedPattern", "Identity");
            // DataValue.Id is database-generated in the same way as RegistrationRequest.Id, with
            // the same paired annotation below.
            modelBuilder.Entity<DataValue>()
                .Property(a => a.Id)
                .HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            modelBuilder.Entity<DataValue>()
                .Property(a => a.Id)
                .HasColumnAnnotation("StoreGeneratedPattern", "Identity");

            // This names the table "TpmInputInfo" explicitly, so it does not depend on whatever
            // table name the conventions would produce.
            modelBuilder.Entity<TpmInputInfo>().Map(a => a.ToTable("TpmInputInfo"));

            // Password history sits with the ASP.NET Identity tables under the AspNet prefix
            // rather than under the DbSet name.
            modelBuilder.Entity<UserPasswordHistory>().ToTable("AspNetUserPasswordHistory");

            // 450 characters is the common limit for indexed string columns on SQL Server. As
            // nvarchar, 450 × 2 bytes = 900 bytes, which fits the index key size limit there.
            // Raising the length past 450 can make the index fail to create on SQL Server.
            modelBuilder.Entity<FileConversionLog>().Property(x => x.InputFileId)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_FileConversionLogs_InputFileId")));

            // This follows the same 450-length rule, so OutputFileId can be indexed for lookups by
            // output.
            modelBuilder.Entity<FileConversionLog>().Property(x => x.OutputFileId)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_FileConversionLogs_OutputFileId")));

            // ContentId and FolderId each get their own single-column index. Queries filtering on
            // both still use one index at a time.
            modelBuilder.Entity<EFModels.FolderStructure.FolderContent>().Property(x => x.ContentId)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_FolderContents_ContentId")));

            modelBuilder.Entity<EFModels.FolderStructure.FolderContent>().Property(x => x.FolderId)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_FolderContents_FolderId")));

            // DateTime needs no length limit to be indexed. The index supports sorting or
            // filtering uploads by time.
            modelBuilder.Entity<UploadedFile>().Property(x => x.UploadDateTime)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_UploadedFiles_UploadDateTime")));

            // This line and the CadFormat line below share the index name, so they form one
            // two-column index. The order values (1 then 2) put CadFormatChecked first. A query on
            // CadFormat alone can't seek on it. Changing the name or the order on only one line
            // splits or reorders the index.
            modelBuilder.Entity<UploadedFile>().Property(x => x.CadFormatChecked)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_UploadedFiles_CadFormatChecked_CadFormat", 1)));

            // This is the second column of IX_UploadedFiles_CadFormatChecked_CadFormat. Its 450
            // length keeps the combined key within index limits.
            modelBuilder.Entity<UploadedFile>().Property(x => x.CadFormat)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_UploadedFiles_CadFormatChecked_CadFormat", 2)));

            // Output-to-model links are indexed from both sides, here and on ModelId below. This
            // keeps lookups in either direction from scanning the table.
            modelBuilder.Entity<ModelOutput>().Property(x => x.OutputId)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_ModelOutput_OutputId")));

            modelBuilder.Entity<ModelOutput>().Property(x => x.ModelId)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_ModelOutput_ModelId")));

            // Type is indexed for filtering outputs by kind, so it is kept within the 450
            // indexable length.
            modelBuilder.Entity<OutputFile>().Property(x => x.Type)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_OutputFiles_Type")));

            // The index name is shortened to "MRR" for ModelRendererRecommendation. Index names
            // must be unique across the database on some providers, so any new name should keep a
            // distinct prefix.
            modelBuilder.Entity<ModelRendererRecommendation>().Property(x => x.RendererRecommendationId)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_MRR_RendererRecommendationId")));

            modelBuilder.Entity<ModelRendererRecommendation>().Property(x => x.ModelId)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_MRR_ModelId")));

            // Name is indexed but not unique, so duplicate recommendation names are allowed by the
            // database.
            modelBuilder.Entity<RendererRecommendation>().Property(x => x.Name)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_RendererRecommendations_Name")));

            // RemoteRenderableModels are looked up by ModelId, which is why this column is kept at
            // an indexable length.
            modelBuilder.Entity<RemoteRenderableModel>().Property(x => x.ModelId)
                .HasMaxLength(450)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_RemoteRenderableModels_ModelId")));

            // ModifiedDate, Name and FileSize each get separate indexes, which support sorting
            // model lists by any one of these columns.
            modelBuilder.Entity<ModelFile>().Property(x => x.ModifiedDate)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_ModelFiles_ModifiedDate")));

            // Model names are capped at 256 here. That is shorter than the 450 used for ids, and
            // writes of longer names are rejected by validation or by the database.
            modelBuilder.Entity<ModelFile>().Property(x => x.Name)
                .HasMaxLength(256)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_ModelFiles_Name")));

            modelBuilder.Entity<ModelFile>().Property(x => x.FileSize)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_ModelFiles_FileSize")));

            // Folder names share the 256 cap and a non-unique index, so two folders may have the
            // same name.
            modelBuilder.Entity<EFModels.FolderStructure.Folder>().Property(x => x.Name)
                .HasMaxLength(256)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_Folders_Name")));
        }

        /// <summary>
        /// Maps the identity tables.
        /// </summary>
        /// <param name="modelBuilder"></param>
        protected void BaseOnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this check, a null builder would fail on the first Entity call with a less
            // clear exception.
            if (modelBuilder == null)
            {
                throw new ArgumentNullException("modelBuilder");
            }

            // The user table is named explicitly, so the Identity tables keep the AspNet names the
            // Identity stores expect.
            var user = modelBuilder.Entity<ApplicationUser>()
                .ToTable("AspNetUsers");
            // Claims, logins and roles each require a user. Each child row's UserId must match an
            // existing user, so a user can't be deleted while those rows remain unless they are
            // removed first.
            user.HasMany<IdentityUserClaim>((ApplicationUser u) => u.Claims)
                .WithRequired()
                .HasForeignKey((IdentityUserClaim uc) => uc.UserId);
            user.HasMany<IdentityUserLogin>((ApplicationUser u) => u.Logins)
                .WithRequired()
                .HasForeignKey((IdentityUserLogin ul) => ul.UserId);
            user.HasMany<IdentityUserRole>((ApplicationUser u) => u.Roles)
                .WithRequired()
                .HasForeignKey((IdentityUserRole ur) => ur.UserId);
            // UserName is required and unique at the database level. Inserting a second user with
            // the same name fails on UserNameIndex even if the application check is bypassed. The
            // 256 length keeps the index key valid.
            user.Property(u => u.UserName)
                .IsRequired()
                .HasMaxLength(256)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName, new IndexAnnotation(new IndexAttribute("UserNameIndex") { IsUnique = true }));
            // Email has a length limit but no index and no uniqueness here, so duplicate emails
            // are allowed by the schema.
            user.Property(u => u.Email)
                .HasMaxLength(256);

            modelBuilder.Entity<IdentityUserClaim>()
                .ToTable("AspNetUserClaims");

            // Logins have no Id column, so all three fields together form the key. The same
            // provider key can appear only once per provider and user.
            modelBuilder.Entity<IdentityUserLogin>().HasKey((IdentityUserLogin l) => new
            {
                LoginProvider = l.LoginProvider,
                ProviderKey = l.ProviderKey,
                UserId = l.UserId
            }).ToTable("AspNetUserLogins");

            // The composite key makes each user-role pair unique, so a user can't hold the same
            // role twice.
            modelBuilder.Entity<IdentityUserRole>().HasKey((IdentityUserRole r) => new
            {
                UserId = r.UserId,
                RoleId = r.RoleId
            }).ToTable("AspNetUserRoles");

            // The RoleNameIndex below makes role names unique. Its length of 256 is later replaced
            // by 255 in OnModelCreating.
            var role = modelBuilder.Entity<IdentityRole>().ToTable("AspNetRoles");
            role.Property(r => r.Name).IsRequired()
                .HasMaxLength(256)
                .HasColumnAnnotation(IndexAnnotation.AnnotationName, new IndexAnnotation(new IndexAttribute("RoleNameIndex") { IsUnique = true }));
            // This is the role side of the user-role link. Every IdentityUserRole row must
            // reference an existing role as well as an existing user.
            role.HasMany<IdentityUserRole>((IdentityRole r) => r.Users)
                .WithRequired()
                .HasForeignKey((IdentityUserRole ur) => ur.RoleId);
        }
    }
}
