/*
 * Serves a web API listing of the caller's CAD model files as XML or JSON. The one action reads
 * the Accept header and many optional query flags and passes them to VRData, which returns a
 * DataTable of models; Admin and SubAdmin callers get the admin query. When the app settings
 * enable it, the action then asks the Tc API server whether the user's CDSID may open each
 * restricted model, and removes or blanks the rows it denies. It then may attach thumbnails and
 * returns either a SHA-1 of the table or the serialized table, optionally with a Checksum header.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml.Serialization;
using Theorem.Schema;
using Microsoft.AspNet.Identity;
using DraroTra.Controllers;
using Microsoft.AspNet.SignalR;
using DraroTra.SignalR;
using DraroTra.Logic;
using System.Security.Cryptography;
using CsvHelper;
using DraroTra.Impl;
using Microsoft.AspNet.Identity.EntityFramework;
using System.Data.Entity;
using DraroTra.LinkLog;
using DraroTra.Globals;
using DraroTra.SignalRDTO;
using FlexLm1117;

namespace DraroTra.Controllers
{
     [RoutePrefix("Models")]
    public partial class VRDataController : ApiController
    {
        /// <summary>
        /// Handles GET on the Models prefix root. CORS allows any origin, header and method, and
        /// exposes the ETag response header to browser scripts.
        /// </summary>
        [HttpGet]
        [Route("")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ReturnVrFileList(HttpRequestMessage request)
        {
            // If a JSON formatted response is requested, return JSON. Otherwise return XML.
            string response_format = "application/xml";
            // XML stays the default. JSON is chosen whenever any Accept entry has media type
            // application/json, whatever its quality value or position, so "text/xml,
            // application/json;q=0.1" still yields JSON.
            var accept_header_values = request.Headers.Accept;

            if (accept_header_values != null)
            {
                if (accept_header_values.Where(a => a.MediaType == "application/json").Any())
                {
                    response_format = "application/json";
                }
            }

            // The identity id scopes both data queries and keys the CDSID lookup below. The role
            // flag picks the admin query and later decides whether denied models are removed or
            // only blanked.
            var aspnetIdentityId = User.Identity.GetUserId();
            var username = User.Identity.GetUserName();
            bool is_admin_or_subadmin = (User.IsInRole("Admin") || User.IsInRole("SubAdmin"));

            // A value of -1 means the page index or page size was not supplied.
            // ParseBootstrapTableQueryValues overwrites these by reference when the query has
            // them, and paging is reported in the response only when both end up other than -1.
            int pgIdx = -1;
            int pgItms = -1;
            string sortProp = "ModifiedDate";
            string sortOrder = "desc";
            string searchText = null;
            Dictionary<string, Object> filters = null;
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref pgIdx, ref pgItms, ref sortProp, ref sortOrder, ref searchText, ref filters);

            // Restores the defaults if the parser wrote blank values, so the data query always
            // gets a sort column and a direction.
            if (string.IsNullOrWhiteSpace(sortProp))
            {
                sortProp = "ModifiedDate";
            }
            if (string.IsNullOrWhiteSpace(sortOrder))
            {
                sortOrder = "desc";
            }

            // If "images" is not specified then it defaults to true.
            var request_query_name_value_pairs = request.GetQueryNameValuePairs().ToArray();
            // Only the text "false", in any case, turns thumbnails off; "0", "no" or a misspelling
            // leaves them on. A JSON response turns them off later regardless of this flag.
            bool include_image_blob = true;
            var images_text = request_query_name_value_pairs.Where(a => String.Compare(a.Key, "images", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault();
            if (images_text != null && images_text.ToLower() == "false")
            {
                include_image_blob = false;
            }

            Int16 maxversion = -1;
            // Int16.TryParse sets its out value to 0 on failure, so -1 has to be reassigned. A
            // missing, non-numeric or out-of-range value such as 40000 becomes -1.
            if (!Int16.TryParse(request_query_name_value_pairs.Where(a => String.Compare(a.Key, "maxversion", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault(), out maxversion))
            {
                maxversion = -1;
            }

            // If "SearchProp": (true|false)               // DEPRECATED: do not specify
            // If "ExcludeIfProp": (string array)          // DEPRECATED: do not specify
            // If "ReqType": (string)                      // DEPRECATED: do not specify
            bool property_search = false;
            // bool.TryParse leaves false on missing or unparsable text, which is the default for
            // each flag read this way. ExcludeIfProp collects every occurrence of the key, so a
            // repeated key gives several entries.
            bool.TryParse(request_query_name_value_pairs.Where(a => String.Compare(a.Key, "SearchProp", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault(), out property_search);
            string[] exclude_if_prop_and_prop_value_is_true = request_query_name_value_pairs.Where(a => String.Compare(a.Key, "ExcludeIfProp", ignoreCase: true) == 0).Select(a => a.Value).ToArray();
            var request_sources = request_query_name_value_pairs.Where(a => String.Compare(a.Key, "ReqType", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault();

            // If "ReqSourceExtPartFormat": (true|false)   // true: Return type defined as "ICEM Session".
            string[] request_src_types = null;
            bool do_format_type = false;
            // Setting this flag limits source types to the single fixed value below and also
            // forces show_source_format on, so ShowSourceFormat is not read at all.
            bool.TryParse(request_query_name_value_pairs.Where(a => String.Compare(a.Key, "ReqSourceExtPartFormat", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault(), out do_format_type);
            if (do_format_type)
            {
                request_src_types = new string[] { "ICEM Session" };
            }

            // If "ShowSourceFormat": (true|false)         // true: Include source formats.
            bool show_source_format = false;
            if (do_format_type)
            {
                show_source_format = true;
            }
            else
            {
                bool.TryParse(request_query_name_value_pairs.Where(a => String.Compare(a.Key, "ShowSourceFormat", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault(), out show_source_format);
            }

            // If "ShowPlaceholders": (true|false)         // true: Include placeholder experiences.
            bool show_placeholders = false;
            // Any ReqType value, even an empty one, forces placeholders on, and ShowPlaceholders
            // is then ignored.
            if (request_sources != null)
            {
                show_placeholders = true;
            }
            else
            {
                bool.TryParse(request_query_name_value_pairs.Where(a => String.Compare(a.Key, "ShowPlaceholders", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault(), out show_placeholders);
            }

            // If the information is from a restricted CAD dataset then a ProjectId or FolderId must be supplied;
            // otherwise the data to be returned will be filtered out.
            var ProjectId_or_FolderId = request_query_name_value_pairs.Where(a => String.Compare(a.Key, "ProjectId", ignoreCase: true) == 0 || String.Compare(a.Key, "FolderId", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault();

            // If "CanWriteOnly": (true|false)             // DEPRECATED: do not specify.
            bool fileopenrequest_writeperm_only = false;
            bool.TryParse(request_query_name_value_pairs.Where(a => String.Compare(a.Key, "CanWriteOnly", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault(), out fileopenrequest_writeperm_only);

            // If "HideCommon": (true|false)               // true: Exclude experiences from CAD dbs of type 'discovery', 'stp', 'iges', or 'teamcenter'.
            bool exclude_common = false; // <-- YES, THIS IS 'false' AT A DEFAULT, NOT 'true'.
            // Only "true", in any case, parses as true; anything else keeps common CAD dbs in the
            // listing.
            bool.TryParse(request_query_name_value_pairs.Where(a => String.Compare(a.Key, "HideCommon", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault(), out exclude_common);

            // If "outputs": (true|false)                  // true: Include pipeline output files (this includes files that will eventually be available).
            bool include_outputs = true;
            var outputs_text = request_query_name_value_pairs.Where(a => String.Compare(a.Key, "outputs", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault();
            // outputs=false also clears request_sources, so no ReqType reaches the query.
            // show_placeholders was already derived from it above and keeps that value.
            if (outputs_text != null && outputs_text.ToLower() == "false")
            {
                include_outputs = false;
                request_sources = null;
            }

            bool get_associated_vrd_files = false;
            bool.TryParse(request_query_name_value_pairs.Where(a => String.Compare(a.Key, "assocfiles", ignoreCase: true) == 0).Select(a => a.Value).FirstOrDefault(), out get_associated_vrd_files);

            // totalModelCount is filled by reference with the match count that the JSON and XML
            // writers report alongside the page.
            VRData _vrData = new VRData(Encoding.UTF8);
            int totalModelCount = 0;
            DataTable dt = null;

            if (is_admin_or_subadmin)
            {
                // The admin query takes the same arguments except fileopenrequest_writeperm_only.
                dt = _vrData.GetVrDataFileListDataTable2Admin(aspnetIdentityId, true, pgIdx, pgItms, sortProp, sortOrder, searchText, filters, maxversion, include_outputs, get_associated_vrd_files, request_sources, ProjectId_or_FolderId, exclude_common, request_src_types, show_source_format, property_search, exclude_if_prop_and_prop_value_is_true, ref totalModelCount);
            }
            else
            {
                dt = _vrData.GetVrDataFileListDataTable2(aspnetIdentityId, true, pgIdx, pgItms, sortProp, sortOrder, searchText, filters, maxversion, include_outputs, get_associated_vrd_files, request_sources, ProjectId_or_FolderId, fileopenrequest_writeperm_only, exclude_common, request_src_types, show_source_format, property_search, exclude_if_prop_and_prop_value_is_true, ref totalModelCount);
            }

            bool googleFilter = false;
            // The access check runs only when this setting parses as true and the API is flagged
            // available; a missing or malformed setting turns it off.
            bool.TryParse(ConfigurationManager.AppSettings["Lanromex_TeamcenterAccessCheckBeforeListing"], out googleFilter);
            if (Global.TeamcenterApiAvailable && googleFilter)
            {
                DateTime startTime = DateTime.Now;
                int ctr = 0;
                int models_restricted = 0;
                int models_removed = 0;
                string userCdsid = null;

                // If external identity option is enabled, at this point we need to resolve the user's CDSID.
                using (EFContext.Application.ApplicationDbContext db = new EFContext.Application.ApplicationDbContext())
                {
                    // Null when the user has no mapped id. The access check is then skipped and
                    // result stays all false, so every restricted model is denied.
                    userCdsid = db.TeamcenterUserIds.Where(a => a.UserId == aspnetIdentityId).Select(a => a.TcUserId).FirstOrDefault();

                    // One database query runs per row. A model counts as restricted only when both
                    // its UID and its site URL are non-blank. The four lists stay aligned by
                    // position: entry k of each describes the same restricted model, and
                    // networkRowIds[k] is its row index in dt.
                    string[] tmpModelIds = dt.Rows.Cast<DataRow>().Select(a => a["Id"] as string).ToArray();
                    List<string> networkModelIds = new List<string>();
                    List<int> networkRowIds = new List<int>();
                    List<string> imanFileUIDs = new List<string>();
                    List<string> siteURLs = new List<string>();

                    for (int i = 0; i < tmpModelIds.Length; i++)
                    {
                        string modelId = tmpModelIds[i];
                        var rslts = db.TeamcenterModels.Where(a => a.ModelId == modelId).Select(a => new { a.ImanFileUID, a.SiteUrl }).FirstOrDefault();
                        if (rslts != null && !string.IsNullOrWhiteSpace(rslts.ImanFileUID) && !string.IsNullOrWhiteSpace(rslts.SiteUrl))
                        {
                            networkModelIds.Add(modelId);
                            networkRowIds.Add(i);
                            imanFileUIDs.Add(rslts.ImanFileUID);
                            siteURLs.Add(rslts.SiteUrl);
                        }
                    }
                    models_restricted = networkModelIds.Count();
                    ctr = tmpModelIds.Length;

                    bool multiTcSitesSupported = false;
                    bool.TryParse(ConfigurationManager.AppSettings["Lanromex_TeamcenterApiSupportsMultiTcSites"], out multiTcSitesSupported);

                    if (models_restricted > 0)
                    {
                        // result is indexed by position k in the restricted lists, not by dt row
                        // index. It is sized to the full row count, which is never less than the
                        // restricted count.
                        bool[] result = new bool[tmpModelIds.Length];
                        if (!string.IsNullOrWhiteSpace(userCdsid))
                        {
                            if (multiTcSitesSupported)
                            {
                                var distinctTcSiteUrls = siteURLs.Distinct();
                                foreach (var siteUrl in distinctTcSiteUrls)
                                {
                                    List<string> tmpImanFileUIDs = new List<string>();  // Can't use imanFileUIDs b/c we want each loop iteration to be for a different site.
                                    int ix0 = 0;
                                    // Gathers the UIDs held at this site. Example: siteURLs [A, B,
                                    // A] with UIDs [u1, u2, u3] gives [u1, u3] for A, because
                                    // IndexOf finds 0, then searches from 1 and finds 2, then
                                    // searches from 3 and finds nothing.
                                    int ix1 = Array.IndexOf(siteURLs.ToArray(), siteUrl);
                                    while (ix1 != -1)
                                    {
                                        tmpImanFileUIDs.Add(imanFileUIDs[ix1]);
                                        ix0 = ix1 + 1;
                                        ix1 = Array.IndexOf(siteURLs.ToArray(), siteUrl, ix0);
                                    }
                                    bool[] tmpResult = new bool[tmpImanFileUIDs.Count()];

                                    var tcSession = TeamcenterSessionManager.Instance.GetOrCreateSessionForSiteOnTcApiServer(siteUrl);

                                    // If no session can be had or the check call fails, every
                                    // model at this site is denied.
                                    if (tcSession == null)
                                    {
                                        tmpResult = new bool[tmpImanFileUIDs.Count()];  // false by default.
                                    }
                                    else
                                    {
                                        string tmpJTFileName = null;
                                        var rc = TeamcenterHelper.RequestAccessCheckFromTcApiServer(tcSession.Id, tmpImanFileUIDs.ToArray(), userCdsid, ref tmpResult, ref tmpJTFileName);
                                        if (!rc)
                                        {
                                            tmpResult = new bool[tmpImanFileUIDs.Count()];  // false by default.
                                        }
                                    }
                                    // Copies each answer for this site back to every position
                                    // holding the same UID, so a UID listed more than once gets
                                    // the same answer at each place. In the example above, u1
                                    // writes result[0] and u3 writes result[2].
                                    for (int jx = 0; jx < tmpImanFileUIDs.Count(); jx++)
                                    {
                                        int jx0 = 0;
                                        int jx1 = Array.IndexOf(imanFileUIDs.ToArray(), tmpImanFileUIDs[jx]);
                                        while (jx1 != -1)
                                        {
                                            result[jx1] = tmpResult[jx];
                                            jx0 = jx1 + 1;
                                            jx1 = Array.IndexOf(imanFileUIDs.ToArray(), tmpImanFileUIDs[jx], jx0);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                string jtfile_name = null;
                                // Single-site mode sends all UIDs in one call, and a failed call
                                // denies them all.
                                if (!TeamcenterHelper.CheckJtFileAccess(imanFileUIDs.ToArray(), userCdsid, ref result, ref jtfile_name))
                                {
                                    result = new bool[tmpModelIds.Length];  // false by default.
                                }
                            }
                        }
                        // Walks backwards so that RemoveAt on a later row does not shift the index
                        // of earlier rows still to be handled; with networkRowIds [1, 4], row 4 is
                        // removed before row 1.
                        for (int i = networkRowIds.Count() - 1; i >= 0; i--)
                        {
                            var rowIx = networkRowIds[i];
                            if (!result[i])
                            {
                                // Non-admins lose the row entirely. Admins still see the model,
                                // but with its blob URL, experiences and outputs set to null.
                                if (!is_admin_or_subadmin)
                                {
                                    dt.Rows.RemoveAt(rowIx);
                                }
                                else
                                {
                                    dt.Rows[rowIx]["ArrBlobSasUrl"] = DBNull.Value;
                                    dt.Rows[rowIx]["ArrayOfExperience"] = DBNull.Value;
                                    dt.Rows[rowIx]["ArrayOfOutput"] = DBNull.Value;
                                }
                                models_removed++;
                            }
                        }
                    }
                }

                TimeSpan checkTime = DateTime.Now.Subtract(startTime);
                // ctr counts rows before any removal. Example: 10 rows listed, 3 restricted and 1
                // denied gives "can access 2 of the 3".
                string listingMessage = string.Format("{0} models listed. CDSID '{1}' can access {2} of the {3} Teamcenter models. Check time {4}.", ctr, userCdsid, models_restricted - models_removed, models_restricted, checkTime);
                UsageLogHelper.AddUsageLogEntry("Teamcenter", "Model Listing Access Checks", true, 2, aspnetIdentityId, listingMessage);
            }

            // If the context is to report the models, then no images.
            if (response_format.Contains("application/json"))
            {
                include_image_blob = false;
            }

            if (include_image_blob)
            {
                // Fetches one thumbnail per remaining row. AcceptChanges marks the edited row as
                // unchanged again.
                foreach (DataRow dr1 in dt.Rows)
                {
                    string cid = dr1["Id"].ToString();
                    dr1["Image"] = _vrData.GetModelThumbnailAsString64(cid);
                    dr1.AcceptChanges();
                }
            }

            HttpResponseMessage response = null;
            // Unlike the other flags, crc_only and checksumheader are matched case-sensitively.
            // When crc_only is true, the reply is only a SHA-1 of the filtered table, and
            // serialization and the Checksum header are skipped.
            string crc_only_text = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "crc_only") == 0).Select(a => a.Value).FirstOrDefault();
            bool crc_only = false;
            if (crc_only_text == null)
            {
                crc_only_text = "false";
            }
            if(bool.TryParse(crc_only_text, out crc_only) && crc_only == true)
            {
                response = WebApiHelper.DataTableToSha1StringResponse(dt);
                return response;
            }

            if (response_format.Contains("application/json"))
            {
                // Paging details are written only when the request supplied both the page index
                // and the page size.
                var outputPaging = ((pgIdx != -1) && (pgItms != -1));
                response = WebApiHelper.DataTableToJsonResponse(dt, outputPaging, totalModelCount);
            }
            else
            {
                var outputPaging = ((pgIdx != -1) && (pgItms != -1));
                response = WebApiHelper.DataTableToXmlResponse(dt, "CADFile", true, outputPaging, totalModelCount);
            }

            string checksumheaderOnly_text = request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "checksumheader") == 0).Select(a => a.Value).FirstOrDefault();
            bool checksumheaderOnly = false;
            if (checksumheaderOnly_text == null)
            {
                checksumheaderOnly_text = "false";
            }
            if (bool.TryParse(checksumheaderOnly_text, out checksumheaderOnly) && checksumheaderOnly == true)
            {
                bool detailed = false;
                bool.TryParse(request.GetQueryNameValuePairs().Where(a => string.Compare(a.Key, "checksumheaderexp") == 0).Select(a => a.Value).FirstOrDefault() ?? "false", out detailed);
                // Builds a reduced table of Id and ModifiedDate, plus each model's experience Ids
                // and dates when checksumheaderexp is true. The hash therefore changes only when
                // those values change, not when thumbnails or other columns differ.
                DataTable tmpVrDataDT = new DataTable("ArrayOfCADFile");
                tmpVrDataDT.Columns.Add("Id", typeof(string));
                tmpVrDataDT.Columns.Add("ModifiedDate", typeof(DateTime));
                tmpVrDataDT.Columns.Add("ArrayOfExperience", typeof(DataTable));

                foreach (DataRow dr1 in dt.Rows)
                {
                    DataRow dr2 = tmpVrDataDT.Rows.Add();
                    dr2["Id"] = dr1["Id"];
                    dr2["ModifiedDate"] = dr1["ModifiedDate"];

                    // Experiences are copied only for rows whose ArrayOfExperience is not DBNull,
                    // which includes the admin rows blanked by the access check above.
                    if (detailed && dr1["ArrayOfExperience"] != DBNull.Value)
                    {
                        DataTable tmpExpDT = new DataTable("ArrayOfExperience");
                        tmpExpDT.Columns.Add("Id", typeof(string));
                        tmpExpDT.Columns.Add("ModifiedDate", typeof(DateTime));

                        foreach (DataRow dr3 in ((DataTable)dr1["ArrayOfExperience"]).Rows)
                        {
                            DataRow dr4 = tmpExpDT.Rows.Add();
                            dr4["Id"] = dr3["Id"];
                            dr4["ModifiedDate"] = dr3["ModifiedDate"];
                        }
                        dr2["ArrayOfExperience"] = tmpExpDT;
                    }
                }

                string sha1 = string.Empty;
                {
                    sha1 = WebApiHelper.DataTableToSha1String(tmpVrDataDT);
                    // The header is added to the response that was already built, so the body is
                    // still the full JSON or XML listing.
                    response.Headers.Add("Checksum", sha1);
                }
            }

            return response;
        }
    }
}
