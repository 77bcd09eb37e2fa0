/*
 * Serves generated output files for download over two HEAD/GET routes: by model id plus output
 * type, or by the id of an output record. Each request parses the id as a GUID, resolves a file on
 * disk through the database and returns 404 when it is missing. Access comes from the Admin or
 * SubAdmin role or from read permission on the containing folder. When app settings enable it, a
 * TC access check can then revoke that access, through either a per-site session or a
 * single-server check. Denials return 403 and are logged with the text gathered during the checks;
 * successful responses stream the file and are logged as access events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Cors;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Description;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
		[RoutePrefix("Output")]
		public class OutputController : ApiController
		{
			/// <summary>
			/// Serves the output of the given type for a model; type is passed to
			/// VRData.GetOutputFile to pick the file and also shapes the suggested download name.
			/// </summary>
			[HttpHead]
			[HttpGet]
			[Route("{modelId}/{type}")]
			[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
			public HttpResponseMessage GetModelFbxFile(HttpRequestMessage request, string modelId, string type)
			{
					// An unparsable id is answered with 404 rather than 400, and the failure is
					// logged with no file name.
					if( ! Guid.TryParse( modelId, out Guid uuidModelId ))
					{
						UsageLogHelper.RecordExperienceAccessFailEvent(User.Identity.GetUserId(), modelId, null, "Id is not a valid GUID");   
						return new HttpResponseMessage(HttpStatusCode.NotFound); // not found
					}
			
				string uid = User.Identity.GetUserId();
				// className is the parsed GUID in its lowercase hyphenated form, so it can differ
				// from modelId as received (for example uppercase or braced input); lookups below
				// use one or the other.
				string className = uuidModelId.ToString();

				string usageLogEntryInfo = string.Format("OutputType={0} ", type);
				FileInfo experienceFile = null;
				string filename = null;
				VRData vrd = new VRData(System.Text.Encoding.UTF8);
				// The CAD file from disk decides the naming pattern below and supplies the name
				// for the success log, while the base of the name is taken from the ModelFiles row
				// read next.
				FileInfo cadFile = vrd.GetCadFileBinary(modelId);
				String cadFileName = cadFile?.Name;
				using (ApplicationDbContext context = new ApplicationDbContext())
				{
					cadFileName = context.ModelFiles.Where(a => a.Id == className).Select(a=>a.Name).FirstOrDefault();
					experienceFile = vrd.GetOutputFile(context, className, type);
					// Example: DB name "engine.step", output ".fbx", type "fbx": a disk name not
					// containing "fbx" gives "engine_fbx.fbx", while one containing it gives
					// "engine.fbx"; without a CAD file the output file's own name is used.
					if(cadFile != null && cadFile.Exists)
					{
						// generate a filename which contains both the original source filename and the output type
						if( type == cadFile.Name || cadFile.Name.Contains(type))
							filename = Path.GetFileNameWithoutExtension(cadFileName) + experienceFile?.Extension;
						else
							filename = Path.GetFileNameWithoutExtension(cadFileName) + "_" + type + experienceFile?.Extension;
					}
					else
						filename = experienceFile?.Name;
				}

				// Existence is checked before any permission check; filename here may be null when
				// neither the CAD file nor the output file was found.
				if (experienceFile == null || !experienceFile.Exists)
				{
					HttpResponseMessage notFoundResponse = new HttpResponseMessage(HttpStatusCode.NotFound); // not found
					UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), className, filename, "File not found");
					return notFoundResponse;
				}

				//Role Check. If User has Admin Role then don't do any permission checking
				bool userHasModelAccess = false;
				// The roles skip only the folder check: because the TC block below is gated on
				// userHasModelAccess, administrators can still be refused by it.
				if( User.Identity.IsAuthenticated && (User.IsInRole("Admin") || User.IsInRole("SubAdmin")) )
				{
					userHasModelAccess = true;
				}
				else
				{
					using (ApplicationDbContext context = new ApplicationDbContext())
					{
						String folderId = FolderHelper.GetItemFolderId(context, modelId);
						userHasModelAccess = FolderHelper.GetFolderUserPermission(context, folderId, uid, false) >= FolderHelper.FolderPermissionLevel.Read;
					}
				}

				//If user has read permission, we still may not let them download this file, depending on TC access status.
				bool userHasNoTcAccess = false;
				bool ifTcAccessCheckDeniesDownload = false;
				// A missing or unparsable setting leaves the flag false, which turns the TC check
				// off entirely.
				bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Ford_TeamcenterAccessCheckBeforeDownload"], out ifTcAccessCheckDeniesDownload);
				if (userHasModelAccess && Global.TeamcenterApiAvailable && ifTcAccessCheckDeniesDownload)
				{
					string itemRevisionId = null;
					string siteUrl = null;
					string userId = null;
					string userTeamcenterId = User.Identity.GetUserId();
					using (ApplicationDbContext context = new ApplicationDbContext())
					{
						// Maps the site user to a TC user id; with no mapping userId stays null
						// and the check below cannot allow the user.
						userId = context.TeamcenterUserIds.Where(a => a.UserId == userTeamcenterId).Select(a => a.TcUserId).FirstOrDefault();

						var itemRevInfo = context.TeamcenterModels.Where(a=>a.ModelId==modelId)
							.Select(a=>new {IMAN=a.ImanFileUID,SiteURL=a.SiteUrl})
							.FirstOrDefault();
						// With no TeamcenterModels row for the model, itemRevisionId stays null,
						// the TC check is skipped and the folder decision stands.
						if (itemRevInfo != null)
						{
							itemRevisionId = itemRevInfo.IMAN;
							siteUrl = itemRevInfo.SiteURL;
						}
					}
					if (!string.IsNullOrWhiteSpace(itemRevisionId))
					{
						// Starts false, so a blank TC user id, a missing site session or a check
						// that never sets it all end as a denial.
						bool isUserIdAllowed = false;
						String tcRejectionReason = null;
						if (!string.IsNullOrWhiteSpace(userId))
						{
							bool teamcenterApiSupportsMultiTcSites = false;
							bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Ford_TeamcenterApiSupportsMultiTcSites"], out teamcenterApiSupportsMultiTcSites);
							// This setting chooses between a session per TC site and the
							// single-server CheckJtFileAccess path; it is read with the same false
							// default.
							if (teamcenterApiSupportsMultiTcSites)
							{
								TcSession theOneTcApiServerSite =
									TeamcenterSessionManager.Instance.GetOrCreateSessionForSiteOnTcApiServer(siteUrl);
								// With no site definition, the error is logged but no check is
								// made, so isUserIdAllowed stays false and the download is
								// refused.
								if (theOneTcApiServerSite == null)
								{
									var missingTcSiteMsg =
										$"Output file Id {className} is from Teamcenter site {siteUrl}" +
										$" but we lack a site definition required to check access.";
									UsageLogHelper.AddUsageLogEntry( "Teamcenter", "AccessCheck", true, (int) LogSeverity.Error, uid, 
										missingTcSiteMsg );
								}
								else
								{
									TeamcenterHelper.RequestAccessCheckFromTcApiServer(
										theOneTcApiServerSite.Id, itemRevisionId, userId, ref isUserIdAllowed, ref tcRejectionReason);
								}
							}
							else
							{
								TeamcenterHelper.CheckJtFileAccess(itemRevisionId, userId, ref isUserIdAllowed, ref tcRejectionReason);
							}
						}

						userHasNoTcAccess = !isUserIdAllowed;
						// Inside this block userHasModelAccess is already true, so the outcome
						// rests on the TC result alone; both outcomes are appended to the log
						// text.
						if (userHasModelAccess && userHasNoTcAccess)
						{
							userHasModelAccess = false;
							usageLogEntryInfo += string.Format("\r\nCDSID '{0}' doesn't have read access to ImanFileUID '{1}'.", userId, itemRevisionId);
						}
						else
						{
							usageLogEntryInfo += string.Format("\r\nCDSID '{0}' has read access to ImanFileUID '{1}'.", userId, itemRevisionId);
						}
					}
				}

				// The logged reason depends on which check refused the user; the TC flag takes
				// precedence.
				if (!userHasModelAccess)
				{
					if (userHasNoTcAccess)
					{
						UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), className, filename, 
							$"User rejected access by Teamcenter.\r\n{usageLogEntryInfo.Trim()}");
					}
					else
					{
						UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), className, filename, 
							$"User doesn't have access to containing folder.\r\n{usageLogEntryInfo.Trim()}");
					}
					return new HttpResponseMessage(HttpStatusCode.Forbidden)
					{
						Content = new StringContent("Please log in with an account with sufficient privileges", System.Text.Encoding.UTF8)
					};
				}

				Dictionary<string, string> customHeaders = new Dictionary<string, string>();
				if (PendingUpdateHelper.Instance.IsOutputPendingUpdate(className)) //notify the AR Adapter if current output is pending update.
				{
					customHeaders.Add("PendingUpdate", "True");
				}

				string eTag = null;
				// No ETag is supplied, and caching is marked private so shared caches do not keep
				// a permission-checked file.
				CacheControlHeaderValue cacheControlHeaderValue = new CacheControlHeaderValue { Private = true };
				MediaTypeHeaderValue mediaTypeHeaderValue = new MediaTypeHeaderValue("application/octet-stream");
				HttpResponseMessage er =  WebApiHelper.ReturnFileAsHttpResponse(Request, experienceFile, eTag, cacheControlHeaderValue, mediaTypeHeaderValue, customHeaders);
				
				// record usage log
				if (er.IsSuccessStatusCode)
				{
					// The success event is logged only when the helper returns a success status,
					// and it records the source CAD file name rather than the output name.
					UsageLogHelper.RecordModelAccessEvent(User.Identity.GetUserId(), className, cadFile.Name, usageLogEntryInfo);
				}

				return er;
			}

			/// <summary>
			/// Serves one output file by the id of its OutputFiles row, without needing the model
			/// id or output type.
			/// </summary>
			[HttpHead]
			[HttpGet]
			[Route("{outputId}")]
			[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
			public HttpResponseMessage GetOutputFile(HttpRequestMessage request, string outputId)
			{
				if (!Guid.TryParse(outputId, out Guid uuidModelId))
				{
					UsageLogHelper.RecordExperienceAccessFailEvent(User.Identity.GetUserId(), outputId, null, "Id is not a valid GUID");
					return new HttpResponseMessage(HttpStatusCode.NotFound); // not found
				}

				string uid = User.Identity.GetUserId();
				string className = uuidModelId.ToString();

				string usageLogEntryInfo = "";
				string filename = "";
				FileInfo experienceFile = null;
				using (ApplicationDbContext context = new ApplicationDbContext())
				{
					// The row is looked up by the normalized className, while the ModelOutputFiles
					// lookups below use outputId as received.
					OutputFile outputFile = context.OutputFiles.Where(a => a.Id == className).FirstOrDefault();

					if (outputFile != null)
					{
						// generate a filename which contains both the original source filename and the output type
						var outputFilename = outputFile.Name;
						// Example: Name "bracket.stp" with Filepath ending ".glb" gives
						// "bracket.glb"; a null Name leaves experienceFile null, so the request
						// ends in 404.
						if (outputFilename != null)
						{
							filename = Path.GetFileNameWithoutExtension(outputFilename) + Path.GetExtension(outputFile.Filepath);
							experienceFile = new FileInfo(outputFile.Filepath);
						}
						usageLogEntryInfo = string.Format("OutputType={0}", outputFile.Type);
					}
				}

				if (experienceFile == null || !experienceFile.Exists)
				{
					HttpResponseMessage notFoundResponse = new HttpResponseMessage(HttpStatusCode.NotFound); // not found
					UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), className, filename, "File not found");
					return notFoundResponse;
				}


				//Role Check. If User has Admin Role then don't do any permission checking
				bool userHasModelAccess = false;
				// Unlike the route above, this role check does not also require IsAuthenticated.
				if (User.IsInRole("Admin") || User.IsInRole("SubAdmin"))
				{
					userHasModelAccess = true;
				}
				else {
					using (ApplicationDbContext context = new ApplicationDbContext())
					{
						String associatedModelId = context.ModelOutputFiles
													   .Where(mof => mof.OutputId == outputId)
													   .Select(a => a.ModelId).FirstOrDefault();
						// An output linked to no model is not covered by folder permissions, so
						// any authenticated user may download it.
						if (associatedModelId != null)
						{
							String folderId = FolderHelper.GetItemFolderId(context, associatedModelId);
							userHasModelAccess = FolderHelper.GetFolderUserPermission(context, folderId, User.Identity.GetUserId())
													>= FolderHelper.FolderPermissionLevel.Read;
						}
						else
						{
							userHasModelAccess = User.Identity.IsAuthenticated;
						}
					}
				}
				//If user has read permission, we still may not let them download this file, depending on TC access status.
				bool userHasNoTcAccess = false;
				bool ifTcAccessCheckDeniesDownload = false;
				Boolean.TryParse(System.Configuration.ConfigurationManager.AppSettings["Ford_TeamcenterAccessCheckBeforeDownload"], out ifTcAccessCheckDeniesDownload);
				if (userHasModelAccess && Global.TeamcenterApiAvailable && ifTcAccessCheckDeniesDownload)
				{
					string itemRevisionId = null;
					string siteUrl = null;
					string userId = null;
					string userTeamcenterId = User.Identity.GetUserId();
					using (ApplicationDbContext context = new ApplicationDbContext())
					{
						userId = context.TeamcenterUserIds.Where(a => a.UserId == userTeamcenterId).Select(a => a.TcUserId).FirstOrDefault();

						// Follows output to model to TeamcenterModels through a join and takes the
						// first match; an output with no linked TC model skips the TC check.
						var itemRevInfo = context.ModelOutputFiles.Where(a => a.OutputId == outputId)
												.Select(a => a.ModelId)
												.Join(context.TeamcenterModels,
													m => m,
													tcm => tcm.ModelId,
													(m, iman) => new { IMAN = iman.ImanFileUID, SiteURL = iman.SiteUrl })
												.FirstOrDefault();
						if (itemRevInfo != null)
						{
							itemRevisionId = itemRevInfo.IMAN;
							siteUrl = itemRevInfo.SiteURL;
						}
					}
					if (!string.IsNullOrWhiteSpace(itemRevisionId))
					{
						bool isUserIdAllowed = false;
						String tcRejectionReason = null;
						if (!string.IsNullOrWhiteSpace(userId))
						{
							bool teamcenterApiSupportsMultiTcSites = false;
							bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Ford_TeamcenterApiSupportsMultiTcSites"], out teamcenterApiSupportsMultiTcSites);
							if (teamcenterApiSupportsMultiTcSites)
							{
								TcSession theOneTcApiServerSite =
									TeamcenterSessionManager.Instance.GetOrCreateSessionForSiteOnTcApiServer(siteUrl);
								if (theOneTcApiServerSite == null)
								{
									var missingTcSiteMsg =
										$"Output file Id {className} is from Teamcenter site {siteUrl}" +
										$" but we lack a site definition required to check access.";
									UsageLogHelper.AddUsageLogEntry("Teamcenter", "AccessCheck", true, (int)LogSeverity.Error, uid,
										missingTcSiteMsg);
								}
								else
								{
									TeamcenterHelper.RequestAccessCheckFromTcApiServer(
										theOneTcApiServerSite.Id, itemRevisionId, userId, ref isUserIdAllowed, ref tcRejectionReason);
								}
							}
							else
							{
								TeamcenterHelper.CheckJtFileAccess(itemRevisionId, userId, ref isUserIdAllowed, ref tcRejectionReason);
							}
						}

						userHasNoTcAccess = !isUserIdAllowed;
						if (userHasModelAccess && userHasNoTcAccess)
						{
							userHasModelAccess = false;
							usageLogEntryInfo += string.Format("\r\nCDSID '{0}' doesn't have read access to ImanFileUID '{1}'.", userId, itemRevisionId);
						}
						else
						{
							usageLogEntryInfo += string.Format("\r\nCDSID '{0}' has read access to ImanFileUID '{1}'.", userId, itemRevisionId);
						}
					}
				}

				if (!userHasModelAccess)
				{
					if (userHasNoTcAccess)
					{
						UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), className, filename,
							$"User rejected access by Teamcenter.\r\n{usageLogEntryInfo.Trim()}");
					}
					else
					{
						UsageLogHelper.RecordModelAccessFailEvent(User.Identity.GetUserId(), className, filename,
							$"User doesn't have access to containing folder.\r\n{usageLogEntryInfo.Trim()}");
					}
					return new HttpResponseMessage(HttpStatusCode.Forbidden)
					{
						Content = new StringContent("Please log in with an account with sufficient privileges", System.Text.Encoding.UTF8)
					};
				}


				Dictionary<string, string> customHeaders = new Dictionary<string, string>();
				if (PendingUpdateHelper.Instance.IsOutputPendingUpdate(className)) //notify the AR Adapter if current output is pending update.
				{
					customHeaders.Add("PendingUpdate", "True");
				}

				string eTag = null;
				CacheControlHeaderValue cacheControlHeaderValue = new CacheControlHeaderValue { Private = true };
				MediaTypeHeaderValue mediaTypeHeaderValue = new MediaTypeHeaderValue("application/octet-stream");
				HttpResponseMessage er = WebApiHelper.ReturnFileAsHttpResponse(Request, experienceFile, eTag, cacheControlHeaderValue, mediaTypeHeaderValue, customHeaders);

				// record usage log
				if (er.IsSuccessStatusCode)
				{
					// Here the success log records the output file's own name.
					UsageLogHelper.RecordModelAccessEvent(User.Identity.GetUserId(), className, experienceFile.Name, usageLogEntryInfo);
				}

				return er;
			}

		}
}
