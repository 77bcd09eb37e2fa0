/*
 * Manages blob storage for the remote rendering conversion flow: it builds SAS URLs, opens
 * container clients, lists, downloads and uploads blobs, and runs a full model conversion from a
 * local file. Credentials come from app settings. The Azure AD app secret is used when its
 * matching role flag is true, the storage account key is the fallback, and null comes back when
 * neither applies. UploadFileToAzureThenConvertWithArrAndSaveSasUrl uploads a model and its
 * settings JSON under an outputId prefix and starts a conversion through the REST helpers of this
 * class. It then leaves polling to a background task, which writes a conversion log row and, on
 * success, a RemoteRenderableModel row holding a seven-day read SAS for the converted asset.
 */
using Azure.Identity;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DraroTra.EFContext;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.Logic;
using DraroTra.EFModels;
using DraroTra.EFModels.Application;
using DraroTra.EFModels.Azure;


namespace DraroTra.Logic
{
    public static partial class AzureRemoteRendererHelper
    {
        /// <summary>
        /// JSON Schema text for a conversion settings file, written with single quotes, which
        /// Newtonsoft's parser accepts. It lists the twelve property names that the settings JSON
        /// builder used by CreateConversionSettingsJson can write, and additionalProperties false
        /// makes any other key invalid. Within it, exclusiveMinimum 0 means scaling must be
        /// strictly greater than zero, axis needs exactly three entries, and sceneGraphMode allows
        /// the same three values the builder checks.
        /// </summary>
        public static string ConversionSettingsJsonSchema20210419 = @"{
    '$schema' : 'http://json-schema.org/schema#',
    'description' : 'ARR ConversionSettings Schema',
    'type' : 'object',
    'properties' :
    {
        'scaling' : { 'type' : 'number', 'exclusiveMinimum' : 0, 'default' : 1.0 },
        'recenterToOrigin' : { 'type' : 'boolean', 'default' : false },
        'opaqueMaterialDefaultSidedness' : { 'type' : 'string', 'enum' : [ 'SingleSided', 'DoubleSided' ], 'default' : 'DoubleSided' },
        'gammaToLinearMaterial' : { 'type' : 'boolean', 'default' : false },
        'gammaToLinearVertex' : { 'type' : 'boolean', 'default' : false },
        'sceneGraphMode': { 'type' : 'string', 'enum' : [ 'none', 'static', 'dynamic' ], 'default' : 'dynamic' },
        'generateCollisionMesh' : { 'type' : 'boolean', 'default' : true },
        'unlitMaterials' : { 'type' : 'boolean', 'default' : false },
        'fbxAssumeMetallic' : { 'type' : 'boolean', 'default' : true },
        'deduplicateMaterials' : { 'type' : 'boolean', 'default' : true },
        'axis' : {
            'type' : 'array',
            'items' : {
                'type' : 'string',
                'enum' : ['default', '+x', '-x', '+y', '-y', '+z', '-z']
            },
            'minItems': 3,
            'maxItems': 3
        },
        'metadataKeys': {
            'type': 'array',
            'items': {
                'type': 'string'
            }
        }
    },
    'additionalProperties' : false
}";

        /// <summary>
        /// JSON Schema text for material overrides: an array of objects, each needing a name, with
        /// nameMatching choosing exact or regex matching. albedoColor goes through colorOrAlpha's
        /// anyOf, so either an r, g, b object with an optional a or an object with only a is valid.
        /// ignoreTextureMaps is a list limited to the enumerated map kinds, and
        /// additionalProperties false rejects unknown keys in each item.
        /// </summary>
        public static string MaterialOverridesJsonSchema20210419 = @"{
    'definitions' :
    {
        'color':
        {
            'type' : 'object',
            'description' : 'Color as 4 components vector',
		    'properties':
		    {
			    'r': {'type':'number'},
			    'g': {'type':'number'},
			    'b': {'type':'number'},
			    'a': {'type':'number'}
            },
		    'required': ['r', 'g', 'b']
	    },
        'alpha':
        {
            'type' : 'object',
            'description' : 'Alpha channel for color',
		    'properties':
		    {
			    'a': {'type':'number'}
            },
		    'required': ['a']
        },
        'colorOrAlpha':
        {
	        'anyOf': [
                { '$ref': '#/definitions/color'},
                { '$ref': '#/definitions/alpha'}
            ]
        },
        'listOfMaps':
        {
	        'type': 'array',
            'items': {
		        'type': 'string',
                'enum': ['AlbedoMap',
                            'EmissiveMap',
                            'NormalMap',
                            'OcclusionMap',
                            'RoughnessMap',
                            'MetalnessMap',
                            'ReflectivityMap',
                            'BumpMap',
                            'OpacityMap',
                            'DiffuseMap',
                            'SpecularMap',
                            'ShininessMap',
                            'MetallicRoughnessMap',
                            'SpecularGlossinessMap']
            }
        }
    },
    'type' : 'array',
    'description' : 'List of materials to override',
    'items':
    {
	    'type' : 'object',
        'description' : 'List of parameters to override',
		'properties':
		{
			'name': { 'type' : 'string'},
            'nameMatching' : { 'type' : 'string', 'enum' : ['exact', 'regex'] },
            'unlit': { 'type' : 'boolean' },
            'albedoColor': { '$ref': '#/definitions/colorOrAlpha' },
            'roughness': { 'type': 'number' },
            'metalness': { 'type': 'number' },
            'transparent': { 'type' : 'boolean' },
            'alphaClipEnabled': { 'type' : 'boolean' },
            'alphaClipThreshold': { 'type': 'number' },
            'useVertexColor': { 'type' : 'boolean' },
            'isDoubleSided': { 'type' : 'boolean' },
            'ignoreTextureMaps': { '$ref' : '#/definitions/listOfMaps' }
        },
        'required': ['name'],
		'additionalProperties' : false
    }
}";

        // Generate a sas on the client using a shared access key
        // https://docs.microsoft.com/en-us/azure/storage/blobs/storage-blob-dotnet-create-user-delegation-sas
        public static string MakeSasUrlForBlob(
                    string storageAccountName,
                    string storageAccountKey,
                    string blobContainerName,
                    string blobName,
                    BlobAccountSasPermissions permissions, 
                    DateTimeOffset startUtc, 
                    DateTimeOffset expireUtc)
        {
            // Resource "b" scopes the signature to the one blob named here. StartsOn and ExpiresOn
            // bound when the token works, and Protocol rejects plain HTTP use of the URL.
            BlobSasBuilder builder = new BlobSasBuilder
            {
                 Resource = "b",
                 BlobName = blobName,
                 BlobContainerName = blobContainerName,
                 StartsOn = startUtc,
                 ExpiresOn = expireUtc,
                 Protocol = SasProtocol.Https
             };
            // The account-level permission flags are applied to this blob-scoped builder; for
            // example Read alone gives a download-only URL, while adding Write also allows
            // replacing the blob.
            builder.SetPermissions(permissions);

            // The name and key sign the SAS locally, with no request to storage, so a wrong key
            // still yields a URL whose signature storage will not accept.
            Azure.Storage.StorageSharedKeyCredential credential = new Azure.Storage.StorageSharedKeyCredential(
                storageAccountName,
                storageAccountKey);
            // The URL is the blob address built from account, container and blob name, and the
            // signed query is attached to it, giving the full link a client can use without
            // further credentials.
            UriBuilder uri = new UriBuilder(string.Format("https://{0}.blob.core.windows.net/{1}/{2}", storageAccountName, blobContainerName, blobName));
            uri.Query = builder.ToSasQueryParameters(credential).ToString();
            return uri.Uri.ToString();
        }

        // Generate a sas with the credentials from the web config, using a user delegation key or the account key
        // https://docs.microsoft.com/en-us/azure/storage/blobs/storage-blob-dotnet-create-user-delegation-sas
        public static string MakeSasUrlForBlob(
                            string blobContainerName,
                            string blobName,
                            BlobAccountSasPermissions permissions,      // For example, Read,List
                            DateTimeOffset startUtc,
                            DateTimeOffset expireUtc)
        {
            // Stays null when neither credential route below is enabled, and that null is what the
            // caller receives.
            string sasUrl = null;

            BlobSasBuilder builder = new BlobSasBuilder
            {
                Resource = "b",
                BlobName = blobName,
                BlobContainerName = blobContainerName,
                StartsOn = startUtc,
                ExpiresOn = expireUtc,
                Protocol = SasProtocol.Https
            };
            builder.SetPermissions(permissions);

            // The AD route needs all three app credentials plus the storage-account-contributor
            // role flag. The key route needs only a non-blank account key, and both flags are
            // worked out before either is used.
            bool b_arr_access_azure_ad = false;
            bool b_storage_access_key = false;
            bool b_can_use_azure_ad = false;

            string aad_tenantId     = ConfigurationManager.AppSettings["AzureAdAppTenantId"];
            string aad_clientId     = ConfigurationManager.AppSettings["AzureAdAppClientId"];
            string aad_clientSecret = ConfigurationManager.AppSettings["AzureAdAppClientSecret"];
            if ((!string.IsNullOrWhiteSpace(aad_tenantId)) && (!string.IsNullOrWhiteSpace(aad_clientId)) && (!string.IsNullOrWhiteSpace(aad_clientSecret)))
            {
                b_can_use_azure_ad = true;
            }
            if (b_can_use_azure_ad)
            {
                bool b_arr_access_role = false;
                // TryParse leaves the flag false for a missing or non-boolean setting, so only a
                // value that parses as true enables the AD route.
                bool.TryParse(ConfigurationManager.AppSettings["AzureAdAppHasStorageAccountContributorRoleInAzureStorageAccount"], out b_arr_access_role);
                if (b_can_use_azure_ad && b_arr_access_role)
                {
                    b_arr_access_azure_ad = true;
                }
            }
            string accountKey = ConfigurationManager.AppSettings["AzureStorageAccountKey"];
            if (!string.IsNullOrWhiteSpace(accountKey))
            {
                b_storage_access_key = true;
            }


            // The AD route takes precedence. The account key is used only when the AD route is not
            // enabled, even if a key is also configured.
            if (b_arr_access_azure_ad)
            {
                // Client-secret credential for the AD app. The service client below uses it to
                // request a user delegation key, which then signs the SAS instead of the account
                // key.
                ClientSecretCredential clientSecretCredential = new Azure.Identity.ClientSecretCredential( aad_tenantId, aad_clientId, aad_clientSecret );

                string accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
                var client = new Azure.Storage.Blobs.BlobServiceClient(new Uri(string.Format("https://{0}.blob.core.windows.net", accountName)), clientSecretCredential);

                // The delegation key has no start time and expires together with the SAS, so the
                // SAS can be used until expireUtc.
                Azure.Storage.Blobs.Models.UserDelegationKey userDelegationKey = client.GetUserDelegationKey(null, expireUtc);
                UriBuilder uri = new UriBuilder(string.Format("https://{0}.blob.core.windows.net/{1}/{2}", accountName, blobContainerName, blobName));
                // A user delegation SAS is signed with the delegation key and must also name the
                // storage account the key belongs to.
                uri.Query = builder.ToSasQueryParameters(userDelegationKey, accountName).ToString();
                sasUrl = uri.Uri.ToString();
            }
            else if (b_storage_access_key)
            {
                string accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
                Azure.Storage.StorageSharedKeyCredential credential = new Azure.Storage.StorageSharedKeyCredential(
                    accountName,
                    accountKey);
                UriBuilder uri = new UriBuilder(string.Format("https://{0}.blob.core.windows.net/{1}/{2}", accountName, blobContainerName, blobName));
                uri.Query = builder.ToSasQueryParameters(credential).ToString();
                sasUrl = uri.Uri.ToString();
            }

            // Returns null when neither the AD route nor the account key is configured.
            return sasUrl;
        }

        /// <summary>
        /// Works like the key-signed blob overload but scopes the SAS to a whole container:
        /// Resource "c" with an empty blob name. The URL ends at the container, and permissions
        /// such as List then apply to every blob in it.
        /// </summary>
        public static string MakeSasUrlForContainer(
            string storageAccountName,
            string storageAccountKey,
            string blobContainerName,
            BlobAccountSasPermissions permissions, 
            DateTimeOffset startUtc, 
            DateTimeOffset expireUtc)
        {
            BlobSasBuilder builder = new BlobSasBuilder
            {
                 Resource = "c",
                 BlobName = string.Empty,
                 BlobContainerName = blobContainerName,
                 StartsOn = startUtc,
                 ExpiresOn = expireUtc,
                 Protocol = SasProtocol.Https
             };
            builder.SetPermissions(permissions);

            Azure.Storage.StorageSharedKeyCredential credential = new Azure.Storage.StorageSharedKeyCredential(
                storageAccountName,
                storageAccountKey);
            UriBuilder uri = new UriBuilder(string.Format("https://{0}.blob.core.windows.net/{1}", storageAccountName, blobContainerName));
            uri.Query = builder.ToSasQueryParameters(credential).ToString();
            return uri.Uri.ToString();
        }

        // Generate a sas with the credentials from the web config, using a user delegation key or the account key
        // https://docs.microsoft.com/en-us/azure/storage/blobs/storage-blob-dotnet-create-user-delegation-sas
        public static string MakeSasUrlForContainer(
                            string blobContainerName,
                            BlobAccountSasPermissions permissions,      // For example, Read,List
                            DateTimeOffset startUtc,
                            DateTimeOffset expireUtc)
        {
            string sasUrl = null;

            // Container-scoped builder that mirrors the blob overload above. Credential choice
            // follows the same order: AD user delegation key first, account key second, null
            // otherwise.
            BlobSasBuilder builder = new BlobSasBuilder
            {
                Resource = "c",
                BlobName = string.Empty,
                BlobContainerName = blobContainerName,
                StartsOn = startUtc,
                ExpiresOn = expireUtc,
                Protocol = SasProtocol.Https
            };
            builder.SetPermissions(permissions);

            bool b_arr_access_azure_ad = false;
            bool b_storage_access_key = false;
            bool b_can_use_azure_ad = false;

            string aad_tenantId     = ConfigurationManager.AppSettings["AzureAdAppTenantId"];
            string aad_clientId     = ConfigurationManager.AppSettings["AzureAdAppClientId"];
            string aad_clientSecret = ConfigurationManager.AppSettings["AzureAdAppClientSecret"];
            if ((!string.IsNullOrWhiteSpace(aad_tenantId)) && (!string.IsNullOrWhiteSpace(aad_clientId)) && (!string.IsNullOrWhiteSpace(aad_clientSecret)))
            {
                b_can_use_azure_ad = true;
            }
            if (b_can_use_azure_ad)
            {
                bool b_arr_access_role = false;
                // An unparsable or missing role setting leaves the AD route off, and the method
                // then depends on the account key alone.
                bool.TryParse(ConfigurationManager.AppSettings["AzureAdAppHasStorageAccountContributorRoleInAzureStorageAccount"], out b_arr_access_role);
                if (b_can_use_azure_ad && b_arr_access_role)
                {
                    b_arr_access_azure_ad = true;
                }
            }
            string accountKey = ConfigurationManager.AppSettings["AzureStorageAccountKey"];
            if (!string.IsNullOrWhiteSpace(accountKey))
            {
                b_storage_access_key = true;
            }


            if (b_arr_access_azure_ad)
            {
                ClientSecretCredential clientSecretCredential = new Azure.Identity.ClientSecretCredential( aad_tenantId, aad_clientId, aad_clientSecret );

                string accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
                // The service client points at the account endpoint, not the container, because
                // user delegation keys are issued per account.
                var client = new Azure.Storage.Blobs.BlobServiceClient(new Uri(string.Format("https://{0}.blob.core.windows.net", accountName)), clientSecretCredential);

                // The delegation key expires together with the SAS. For example, the 12-hour SAS
                // requested by the upload flow is signed by a key valid for those 12 hours.
                Azure.Storage.Blobs.Models.UserDelegationKey userDelegationKey = client.GetUserDelegationKey(null, expireUtc);
                // The URL ends at the container. The upload-and-convert method keeps only its
                // Query part and passes that to the conversion service.
                UriBuilder uri = new UriBuilder(string.Format("https://{0}.blob.core.windows.net/{1}", accountName, blobContainerName));
                uri.Query = builder.ToSasQueryParameters(userDelegationKey, accountName).ToString();
                sasUrl = uri.Uri.ToString();
            }
            else if (b_storage_access_key)
            {
                string accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
                Azure.Storage.StorageSharedKeyCredential credential = new Azure.Storage.StorageSharedKeyCredential(
                    accountName,
                    accountKey);
                UriBuilder uri = new UriBuilder(string.Format("https://{0}.blob.core.windows.net/{1}", accountName, blobContainerName));
                uri.Query = builder.ToSasQueryParameters(credential).ToString();
                sasUrl = uri.Uri.ToString();
            }

            // Null means no signing route was configured. A caller that wraps the result in new
            // Uri needs a non-null value.
            return sasUrl;
        }


        #region common web config verbage

        /// <summary>
        /// Reports whether app settings let this app read and write blobs: true for the AD
        /// blob-data-contributor role flag or a non-blank account key. canMakeSasUrls is only ever
        /// set to true here, so callers must initialise it to false; it becomes true for the
        /// storage-account-contributor role flag or an account key. message is written only on a
        /// false result.
        /// </summary>
        public static bool DoesWebConfigContainArrStorageDetails(ref string message, ref bool canMakeSasUrls)
        {
            bool b_ok = false;
            bool b_arr_access = false;
            bool b_storage_access_key = false;

            // Without the account name no endpoint can be formed, so this returns false before any
            // credential setting is read.
            string s_storageAccountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
            if (string.IsNullOrWhiteSpace(s_storageAccountName))
            {
                //                                            The name of the Azure Storage Account that ARR is linked to
                message = string.Format("Azure Storage Account name was not provided in web config.");
                return false;
            }


            //  For Azure AD App
            // ------------------
            // https://docs.microsoft.com/en-us/azure/active-directory/develop/quickstart-v2-dotnet-webapi-acquire-token-on-behalf-of
            // https://stackoverflow.com/questions/50099761/c-sharp-webapi-consume-client-access-token
            // https://docs.microsoft.com/en-us/azure/active-directory/develop/v1-group-claims
            // https://developer.microsoft.com/en-us/office/blogs/get-access-token-and-user-information-with-azure-ad-and-office-js/
            // https://docs.microsoft.com/en-us/azure/active-directory/develop/quickstart-v2-netcore-daemon
            bool b_called_azure_ad = false;
            bool b_arr_access_role_azure_ad = false;
            bool b_arr_access_role_StorageAccountContributorAccess = false;
            string aad_tenantId = ConfigurationManager.AppSettings["AzureAdAppTenantId"];
            string aad_clientId = ConfigurationManager.AppSettings["AzureAdAppClientId"];
            string aad_clientSecret = ConfigurationManager.AppSettings["AzureAdAppClientSecret"];
            if ((!string.IsNullOrWhiteSpace(aad_tenantId)) && (!string.IsNullOrWhiteSpace(aad_clientId)) && (!string.IsNullOrWhiteSpace(aad_clientSecret)))
            {
                b_called_azure_ad = true;
            }

            if (b_called_azure_ad)
            {
                // The two role flags are independent: blob-data-contributor decides direct data
                // access, and storage-account-contributor decides SAS creation through user
                // delegation keys. For example, AD credentials with only the account-contributor
                // flag and no key set canMakeSasUrls to true but return false.
                bool.TryParse(ConfigurationManager.AppSettings["AzureAdAppHasStorageBlobDataContributorRoleInAzureStorageAccount"], out b_arr_access_role_azure_ad);
                bool.TryParse(ConfigurationManager.AppSettings["AzureAdAppHasStorageAccountContributorRoleInAzureStorageAccount"], out b_arr_access_role_StorageAccountContributorAccess);

                if (b_arr_access_role_azure_ad)
                {
                    b_arr_access = true;
                }
                if (b_arr_access_role_StorageAccountContributorAccess)
                {
                    canMakeSasUrls = true;
                }
            }

            string s_storageAccountKey = ConfigurationManager.AppSettings["AzureStorageAccountKey"];
            if (!string.IsNullOrWhiteSpace(s_storageAccountKey))
            {
                b_storage_access_key = true;
                canMakeSasUrls = true;
            }


            // Picks the message: with no AD credentials at all the text names both missing
            // options, and with credentials but no usable role flag it says the roles are not
            // known.
            if (b_arr_access || b_storage_access_key)
            {
                b_ok = true;
            }
            else if (!b_called_azure_ad)
            {
                message = string.Format("Neither the Storage Account Key or login credentials for Azure AD were provided.");
            }
            else
            {
                message = string.Format("Login credentials for Azure AD were provided but roles are not known to have been asigned.");
            }

            return b_ok;
        }

        /// <summary>
        /// Opens a container client from app settings. AD credentials are used when the
        /// blob-data-contributor role flag is true, and an account-key connection string is the
        /// fallback. Returns null when the account name is blank or neither route applies. Building
        /// the client makes no request, so bad credentials show up only on first use.
        /// </summary>
        public static BlobContainerClient GetContainer(string blobContainerName)
        {
            BlobContainerClient client = null;

            bool b_arr_access = false;
            bool b_storage_access_key = false;

            string accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
            if (string.IsNullOrWhiteSpace(accountName))
            {
                return null;
            }

            // For Azure AD App  https://www.authenticationworks.com/Services/Office365/OAuth2ClientCredentialFlow.aspx
            bool b_called_azure_ad = false;
            string aad_tenantId     = ConfigurationManager.AppSettings["AzureAdAppTenantId"];
            string aad_clientId     = ConfigurationManager.AppSettings["AzureAdAppClientId"];
            string aad_clientSecret = ConfigurationManager.AppSettings["AzureAdAppClientSecret"];
            if ((!string.IsNullOrWhiteSpace(aad_tenantId)) && (!string.IsNullOrWhiteSpace(aad_clientId)) && (!string.IsNullOrWhiteSpace(aad_clientSecret)))
            {
                b_called_azure_ad = true;
            }
            if (b_called_azure_ad)
            {
                bool b_arr_access_role2 = false;
                // This checks the data-contributor flag, unlike the SAS methods, which check the
                // account-contributor flag; direct blob reads and writes need data access.
                bool.TryParse(ConfigurationManager.AppSettings["AzureAdAppHasStorageBlobDataContributorRoleInAzureStorageAccount"], out b_arr_access_role2);
                if (b_called_azure_ad && b_arr_access_role2)
                {
                    b_arr_access = true;
                }
            }


            string accountKey = ConfigurationManager.AppSettings["AzureStorageAccountKey"];
            if (!string.IsNullOrWhiteSpace(accountKey))
            {
                b_storage_access_key = true;
            }


            if (b_arr_access)
            {
                var clientSecretCredential = new Azure.Identity.ClientSecretCredential(aad_tenantId, aad_clientId, aad_clientSecret);
                // The container URL is built by hand for the token credential; the key branch
                // builds the same host from a connection string.
                client = new BlobContainerClient(new Uri(String.Format("https://{0}.blob.core.windows.net/{1}", accountName, blobContainerName)), clientSecretCredential);
            }
            else if(b_storage_access_key)
            {
                // The connection string's AccountName and EndpointSuffix produce the same blob
                // host as the AD branch, authenticated with the shared key.
                client = new BlobContainerClient(string.Format("DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1};EndpointSuffix=core.windows.net", accountName, accountKey), blobContainerName);
            }
            else
            {
                client = null;
            }

            return client;
        }

        /// <summary>
        /// Key-based container client for callers that supply their own account name and key
        /// instead of relying on app settings.
        /// </summary>
        public static BlobContainerClient GetContainerUsingAccountKey(string storageAccountName, string storageAccountKey, string blobContainerName)
        {
            return new BlobContainerClient(string.Format("DefaultEndpointsProtocol=https;AccountName={0};AccountKey={1};EndpointSuffix=core.windows.net", storageAccountName, storageAccountKey), blobContainerName);
        }

        /// <summary>
        /// The SAS URL carries both the address and the authorisation, so no credential object is
        /// passed, and the token's permissions and expiry limit what the client can do.
        /// </summary>
        public static BlobContainerClient GetContainerUsingContainerSasUrl(string containerSasUrl)
        {
            return new BlobContainerClient(new Uri(containerSasUrl));
        }

        /// <summary>
        /// Builds an AD-authenticated client directly from app settings without checking that the
        /// values are present or that any role flag is set; GetContainer performs those checks.
        /// </summary>
        public static BlobContainerClient GetContainerUsingClientCredentialFlow(string blobContainerName)
        {
            // For Azure AD App https://www.authenticationworks.com/Services/Office365/OAuth2ClientCredentialFlow.aspx
            string aad_tenantId = ConfigurationManager.AppSettings["AzureAdAppTenantId"];
            string aad_clientId = ConfigurationManager.AppSettings["AzureAdAppClientId"];
            string aad_clientSecret = ConfigurationManager.AppSettings["AzureAdAppClientSecret"];
            var clientSecretCredential = new Azure.Identity.ClientSecretCredential( aad_tenantId, aad_clientId, aad_clientSecret );

            string accountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
            return new BlobContainerClient(new Uri(String.Format("https://{0}.blob.core.windows.net/{1}", accountName, blobContainerName)), clientSecretCredential);
        }

        /// <summary>
        /// Lists the blobs in the container into a DataTable with name, size and modified-date
        /// columns. GetBlobs fetches result pages lazily as the foreach advances, so a large
        /// container costs several requests. ModifiedDate stays DBNull when storage reports no
        /// last-modified value.
        /// </summary>
        public static DataTable GetContainerBlobListing(BlobContainerClient container)
        {
            DataTable dt_blobContents = new DataTable();
            dt_blobContents.Columns.Add("BlobName", typeof(string));
            dt_blobContents.Columns.Add("FileSize", typeof(long));
            dt_blobContents.Columns.Add("ModifiedDate", typeof(DateTimeOffset));
            foreach (var blobItem in container.GetBlobs() )
            {
                DataRow row = dt_blobContents.Rows.Add();
                row["BlobName"] = blobItem.Name;
                row["FileSize"] = blobItem.Properties.ContentLength;
                if (blobItem.Properties.LastModified != null)
                    row["ModifiedDate"] = blobItem.Properties.LastModified;
            }
            return dt_blobContents;
        }

        /// <summary>
        /// Copies one blob into destinationStream and reports the outcome as a bool. Any exception,
        /// such as a missing blob or denied access, gives false instead of propagating to the
        /// caller.
        /// </summary>
        public static bool DownloadFileFromAzureStorageBlobContainer(BlobContainerClient container, string blobName, System.IO.Stream destinationStream)
        {
            bool b_ok = false;

            BlobClient blob = container.GetBlobClient(blobName);
            try
            {
                blob.GetProperties(); // Just testing that the Azure AD account has access to the blob container and can access the blob with the given name
                // Content is the response stream, and CopyTo reads it to the end.
                // destinationStream is not rewound, and bytes copied before a failure stay in it.
                blob.Download().Value.Content.CopyTo(destinationStream);
                b_ok = true;
            }
            catch(Exception ex)
            {
                b_ok = false;
            }
            return b_ok;
        }

        /// <summary>
        /// Uploads sourceStream from its current position to blobName. With overwrite false, an
        /// existing blob makes Upload throw, and that gives false. uri is set only on success and
        /// otherwise keeps the caller's value.
        /// </summary>
        public static bool UploadFileToAzureStorageBlobContainer(BlobContainerClient container, string blobName, Stream sourceStream, bool overwrite, ref string uri)
        {
            bool b_ok = false;

            BlobClient blob = container.GetBlobClient(blobName);
            try
            {
                Azure.Response<BlobContentInfo> response = blob.Upload(sourceStream, overwrite);
                // Success is accepted only as HTTP 201 Created; any other status leaves b_ok false
                // and uri untouched.
                if( response.GetRawResponse().Status == 201 )
                {
                    b_ok = true;
                    uri = blob.Uri.ToString();
                }
            }
            catch (Exception ex)
            {
                b_ok = false;
            }
            return b_ok;
        }
        #endregion


        /// <summary>
        /// Sends synchronously by blocking on SendAsync. ResponseHeadersRead returns once headers
        /// arrive, so callers read the body afterwards. Only AggregateException is caught: error
        /// then gets the formatted exception text and the method returns null, so callers receive a
        /// null response whenever sending failed.
        /// </summary>
        public static HttpResponseMessage SendHttpRequestReadResponseAndCatchErrors(HttpClient httpClient, HttpRequestMessage request, ref string error)
        {
            HttpResponseMessage response = null;
            try
            {
                Task<HttpResponseMessage> task = httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                task.Wait();
                response = task.Result;
            }
            catch (AggregateException ae)
            {
                error = ExceptionUtility.WriteAggregateExceptionsToString(ae);
            }
            return response;
        }

        /// <summary>
        /// Builds the settings JSON for one conversion. Only the scene graph mode is chosen by the
        /// caller, and every other setting is left null so the builder omits it.
        /// </summary>
        public static bool CreateConversionSettingsJson(Stream stream, string arrLocalSourceFilePath, string outputId, string sceneGraphMode)
        {
            float? scaling = null;
            bool? recenterToOrigin = null;
            bool? singleSided = null;
            bool? gammaToLinearMaterial = null;
            bool? gammaToLinearVertex = null;
            bool? generateCollisionMesh = null;
            bool? unlitMaterials = null;
            bool? fbxAssumeMetallic = null;
            bool? deduplicateMaterials = null;
            string[] axis = null;
            string[] metadataKeys = null;

            // A null mode becomes "dynamic", so the written JSON holds at least that one property.
            if (sceneGraphMode == null)
            {
                sceneGraphMode = "dynamic";
            }

            // Returns the builder's result: false when the mode is not exactly none, static or
            // dynamic (case-sensitive, so "Dynamic" fails), and in that case nothing is written to
            // stream.
            return CreateModelConversionSettingsJson20210419(stream, scaling, recenterToOrigin, singleSided, gammaToLinearMaterial, gammaToLinearVertex, sceneGraphMode, generateCollisionMesh, unlitMaterials, fbxAssumeMetallic, deduplicateMaterials, axis, metadataKeys);
        }

        /// <summary>
        /// Uploads a local model, writes its conversion settings beside it, starts a remote
        /// conversion and returns without waiting; a background task polls the conversion and
        /// records the outcome. For source file car.fbx and outputId m1, the input container gets
        /// m1/car.fbx and m1/car.ConversionSettings.json, and the expected output is
        /// m1/car.arrAsset in the output container.
        /// </summary>
        public static void UploadFileToAzureThenConvertWithArrAndSaveSasUrl(string arrLocalSourceFilePath, string outputId, string sceneGraphMode)
        {
            string storageAccountName = ConfigurationManager.AppSettings["AzureStorageAccountName"];
            string inputContainerName = ConfigurationManager.AppSettings["RemoteRendererInputBlobContainerName"];
            string outputContainerName = ConfigurationManager.AppSettings["RemoteRendererOutputBlobContainerName"];
            // The polling below uses this region, and the conversion start applies the same
            // configured-region check, so both reach the same regional endpoint. An unset or
            // unsupported value, such as the display name "West US 2" instead of the id, falls
            // back to westus2.
            string region = ConfigurationManager.AppSettings["ArrConversionRegion"];
            string[] regions = GetRegionsThatSupportArr().Values.ToArray();
            if ((region == null) || (!regions.Contains(region)))
            {
                region = "westus2";
            }

            // Upload the source model
            BlobContainerClient inputContainer = GetContainer(inputContainerName);
            // The outputId folder groups the model and its settings file, and the same value is
            // later passed as the blob prefix for both input and output.
            string inputBlobName = string.Format("{0}/{1}", outputId, Path.GetFileName(arrLocalSourceFilePath));
            string inputBlobUri = null;
            bool b_uploaded = false;
            using (FileStream sourceStream = File.OpenRead(arrLocalSourceFilePath))
            {
                // With overwrite false, a model already uploaded under the same outputId and file
                // name makes this upload fail, and then no conversion is started.
                b_uploaded = UploadFileToAzureStorageBlobContainer(inputContainer, inputBlobName, sourceStream, false, ref inputBlobUri);
            }
            if (b_uploaded)
            {
                UsageLogHelper.AddUsageLogEntry("AzureStorage", "Upload", false, (int)LogSeverity.Warning, null, string.Format("Uploaded '{0}' to Azure URI {1}", Path.GetFileName(arrLocalSourceFilePath), inputBlobUri));
            }
            else
            {
                UsageLogHelper.AddUsageLogEntry("AzureStorage", "UploadFail", false, (int)LogSeverity.Warning, null, string.Format("Failed to upload '{0}' to Azure", Path.GetFileName(arrLocalSourceFilePath)));
            }

            // Upload the conversion settings next to the model
            using (MemoryStream settingsStream = new MemoryStream())
            {
                // The settings file is built and uploaded whether or not the model upload worked;
                // only the model upload result decides whether a conversion starts.
                if (CreateConversionSettingsJson(settingsStream, arrLocalSourceFilePath, outputId, sceneGraphMode))
                {
                    // Rewound before uploading because the writer leaves the position at the end
                    // of the JSON. The builder opens its writer with leaveOpen, so the stream can
                    // still be used here.
                    settingsStream.Position = 0;

                    // The name uses the source file name without its extension, so car.fbx gives
                    // car.ConversionSettings.json beside the model.
                    string settingsFileName = string.Format("{0}.ConversionSettings.json", Path.GetFileNameWithoutExtension(arrLocalSourceFilePath));
                    string settingsBlobName = string.Format("{0}/{1}", outputId, settingsFileName);
                    string settingsBlobUri = null;
                    // overwrite true lets a rerun for the same outputId replace an earlier
                    // settings file.
                    if (UploadFileToAzureStorageBlobContainer(inputContainer, settingsBlobName, settingsStream, true, ref settingsBlobUri))
                    {
                        UsageLogHelper.AddUsageLogEntry("AzureStorage", "Upload", false, (int)LogSeverity.Warning, null, string.Format("Uploaded '{0}' to Azure URI {1}", settingsFileName, settingsBlobUri));
                    }
                    else
                    {
                        UsageLogHelper.AddUsageLogEntry("AzureStorage", "UploadFail", false, (int)LogSeverity.Warning, null, string.Format("Failed to upload '{0}' to Azure", settingsFileName));
                    }
                }
            }

            if (b_uploaded)
            {
                // The same outputId is the prefix in both containers, and the input asset path and
                // output file name are relative to that prefix.
                string blobPrefix = outputId;
                string inputAssetPath = Path.GetFileName(arrLocalSourceFilePath);
                string outputAssetFileName = Path.GetFileNameWithoutExtension(arrLocalSourceFilePath) + ".arrAsset";

                string accessToken = null;
                DateTimeOffset? tokenExpiry = null;
                string tokenError = null;
                // Gets a rendering access token from the configured credentials. The same token
                // string is reused by every status request in the background task below.
                GetAccessTokenForAzureRemoteRender(ref accessToken, ref tokenExpiry, ref tokenError);

                bool b_arr_storage_role = false;
                // When this flag is true, the rendering account has its own access to the storage
                // account, so the start request carries no SAS. Otherwise container SAS tokens are
                // generated and sent.
                bool.TryParse(ConfigurationManager.AppSettings["RemoteRenderingAccountHasStorageBlobDataContributorRoleInAzureStorageAccount"], out b_arr_storage_role);

                JObject responseJson = null;
                string arrConversionId = null;
                string conversionError = null;
                bool b_started = false;
                if (b_arr_storage_role)
                {
                    // The storage account is linked to the ARR account so no SAS is needed
                    b_started = StartConversion_20210101(accessToken, storageAccountName, inputContainerName, blobPrefix, inputAssetPath, null, storageAccountName, outputContainerName, blobPrefix, outputAssetFileName, null, ref responseJson, ref arrConversionId, ref conversionError);
                    if (b_started)
                    {
                        UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "StartConversion", false, (int)LogSeverity.Warning, null, string.Format("Started conversion on '{0}'. ConversionId {1}", inputBlobName, arrConversionId));
                    }
                    else
                    {
                        UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "StartConversionFail", false, (int)LogSeverity.Warning, null, string.Format("Failed to start conversion on '{0}'. {1}", inputBlobName, conversionError));
                    }
                }
                else
                {
                    // Give ARR access to the containers through SAS urls
                    BlobAccountSasPermissions inputPermissions = BlobAccountSasPermissions.Read | BlobAccountSasPermissions.List;
                    // The input needs Read and List so the service can find the asset under its
                    // prefix. The output also needs Add, Create and Write so the converted asset
                    // can be stored.
                    BlobAccountSasPermissions outputPermissions = BlobAccountSasPermissions.Read | BlobAccountSasPermissions.Add | BlobAccountSasPermissions.Create | BlobAccountSasPermissions.Write | BlobAccountSasPermissions.List;
                    int sasValidHours = 12;
                    DateTimeOffset sasStart = DateTimeOffset.UtcNow;
                    // Both SAS tokens last 12 hours from now; a start at 09:00 UTC expires at
                    // 21:00 UTC, which bounds how long the service can read the input and write
                    // the output.
                    DateTimeOffset sasExpiry = sasStart.AddHours(sasValidHours);
                    string inputSasUrl = MakeSasUrlForContainer(inputContainerName, inputPermissions, sasStart, sasExpiry);
                    string outputSasUrl = MakeSasUrlForContainer(outputContainerName, outputPermissions, sasStart, sasExpiry);

                    // Uri.Query keeps the leading question mark, so the conversion request
                    // receives only the SAS token in query-string form, not the whole container
                    // URL.
                    b_started = StartConversion_20210101(accessToken, storageAccountName, inputContainerName, blobPrefix, inputAssetPath, new Uri(inputSasUrl).Query, storageAccountName, outputContainerName, blobPrefix, outputAssetFileName, new Uri(outputSasUrl).Query, ref responseJson, ref arrConversionId, ref conversionError);
                    if (b_started)
                    {
                        UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "StartConversion", false, (int)LogSeverity.Warning, null, string.Format("Started conversion (using SAS URLs) on '{0}'. ConversionId {1}", inputBlobName, arrConversionId));
                    }
                    else
                    {
                        UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "StartConversionFail", false, (int)LogSeverity.Warning, null, string.Format("Failed to start conversion (using SAS URLs) on '{0}'. {1}", inputBlobName, conversionError));
                    }
                }

                if (b_started)
                {
                    // Wait for the conversion in the background and record the result
                    Task pollTask = new Task(() =>
                    {
                        // The context is created inside the task because this method has returned
                        // by the time the task runs. It is disposed when polling and recording
                        // finish.
                        using (ApplicationDbContext db = new ApplicationDbContext())
                        {
                            // The log row is saved before any polling, so a submitted conversion
                            // is on record even if polling never reaches a final status.
                            RemoteRendererConversionLog conversionLog = db.RemoteRendererConversionLogs.Add(new RemoteRendererConversionLog
                            {
                                ModelId = outputId,
                                BlobName = inputBlobName,
                                ArrConversionId = arrConversionId,
                                ArrSubmitDateTime = DateTime.Now
                            });
                            db.SaveChanges();

                            // Waits 15 seconds before the first status request.
                            Thread.Sleep(new TimeSpan(0, 0, 15));

                            bool continuePolling = true;
                            string status = null;
                            string statusError = null;
                            // With 240 retries and 15-second waits, polling can make up to 241
                            // status requests spanning about 240 × 15 s = 60 minutes after the
                            // first wait, plus request time.
                            int maxRetries = 240;
                            int retries = 0;
                            JObject lastResponse = null;
                            while (continuePolling)
                            {
                                JObject properties = new JObject();
                                // The bool result is not checked: after a failed request
                                // properties stays an empty object, status reads null, and the
                                // loop counts it as a non-final poll.
                                GetConversionProperties_20210101(accessToken, region, arrConversionId, ref properties);
                                status = properties.Properties().Where(a => a.Name == "status").Select(a => a.Value.Value<string>()).FirstOrDefault();
                                // The error is read as a string. If the service returns an error
                                // object, its JSON text is kept instead.
                                statusError = properties.Properties().Where(a => a.Name == "error").Select(a => (a.Value is JValue) ? a.Value.Value<string>() : a.Value.ToString()).FirstOrDefault();

                                // Final statuses are compared case-insensitively, and both the
                                // Succeeded/Failed/Cancelled names and the Success/Failure names
                                // end polling.
                                if ((string.Compare(status, "Cancelled", true) == 0) ||
                                    (string.Compare(status, "Failed", true) == 0) ||
                                    (string.Compare(status, "Succeeded", true) == 0) ||
                                    (string.Compare(status, "Success", true) == 0) ||
                                    (string.Compare(status, "Failure", true) == 0))
                                {
                                    continuePolling = false;
                                }
                                else if (retries >= maxRetries)
                                {
                                    continuePolling = false;
                                }
                                else
                                {
                                    retries++;
                                }

                                if (continuePolling)
                                {
                                    Thread.Sleep(new TimeSpan(0, 0, 15));
                                }
                                else
                                {
                                    // Only the final response is kept; it is written into the
                                    // failure log entry below.
                                    lastResponse = properties;
                                }
                            }

                            // Times use local server time. ArrStatus holds the last status seen,
                            // which is a non-final one when the retry limit ended polling.
                            conversionLog.ArrCompletedDateTime = DateTime.Now;
                            conversionLog.ArrStatus = status;
                            conversionLog.ArrError = statusError;
                            db.SaveChanges();

                            // Only a success status leads to a stored model row. Every other
                            // outcome reaches the failure log after this block.
                            if ((string.Compare(status, "Success", true) == 0) || (string.Compare(status, "Succeeded", true) == 0))
                            {
                                string outputBlobName = string.Format("{0}/{1}", outputId, Path.GetFileNameWithoutExtension(arrLocalSourceFilePath) + ".arrAsset");
                                string sasUrl = null;
                                // The stored SAS grants Read on the one asset blob for 7 days, and
                                // SasUrlExpiryDate records the same span in local time.
                                int sasValidDays = 7;
                                DateTimeOffset sasStart = DateTimeOffset.UtcNow;
                                DateTimeOffset sasExpiry = sasStart.AddDays(sasValidDays);
                                // Returns null when no signing route is configured, and the row
                                // below is then saved with a null SasUrl.
                                sasUrl = MakeSasUrlForBlob(outputContainerName, outputBlobName, BlobAccountSasPermissions.Read, sasStart, sasExpiry);

                                try
                                {
                                    // Existing rows for this ModelId are deleted first, so a
                                    // reconversion leaves one current row from this path instead
                                    // of adding a duplicate.
                                    RemoteRenderableModel[] existingModels = db.RemoteRenderableModels.Where(a => a.ModelId == outputId).ToArray();
                                    if (existingModels.Length != 0)
                                    {
                                        db.RemoteRenderableModels.RemoveRange(existingModels);
                                        db.SaveChanges();
                                    }

                                    db.RemoteRenderableModels.Add(new RemoteRenderableModel
                                    {
                                        ModelId = outputId,
                                        StorageAccountName = storageAccountName,
                                        ContainerName = outputContainerName,
                                        BlobName = outputBlobName,
                                        SasUrl = sasUrl,
                                        SasUrlExpiryDate = DateTime.Now.AddDays(sasValidDays)
                                    });
                                    db.SaveChanges();
                                }
                                catch (Exception ex)
                                {
                                    string s_error = ExceptionUtility.WriteExceptionToString(ex);
                                    UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "ConversionOkUpdateFail", false, (int)LogSeverity.Warning, null, string.Format("Failed to update RemoteRenderableModel info for model {0}: {1}", outputId, s_error));
                                }

                                UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "ConversionOk", false, (int)LogSeverity.Warning, null, outputBlobName);
                                // Returning here skips the failure log, which runs only when
                                // polling ended without a success status.
                                return;
                            }

                            // Null pieces vanish when strings are concatenated. A timeout gives
                            // the conversion id, the retry-limit note and the last response JSON;
                            // a failed conversion gives the id and the response only.
                            string retryLimitMessage = (retries >= maxRetries) ? string.Format(" Retry limit of {0} reached", maxRetries) : null;
                            string responseMessage = (lastResponse != null) ? " Response: " + lastResponse.ToString() : null;
                            UsageLogHelper.AddUsageLogEntry("AzureRemoteRenderer", "ConversionFail", false, (int)LogSeverity.Warning, null, arrConversionId + retryLimitMessage + responseMessage);
                        }
                    }, TaskCreationOptions.DenyChildAttach);
                    pollTask.Start();
                }
            }
        }
    }
}
