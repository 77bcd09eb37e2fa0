/*
 * Serves the admin report of file conversion log entries for two processes, each joined to its
 * input file record, as JSON, XML, CSV or an Excel sheet. A request first passes the role check,
 * then picks its format from the Accept header and the route's dataType segment, and takes paging,
 * ordering and search values from ParseBootstrapTableQueryValues. The query is filtered, counted,
 * ordered, skipped and taken before it runs. Its rows are copied into a fixed-shape DataTable,
 * optionally cut down to the requested columns, and handed to one of the WebApiHelper serializers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;
using static DraroTra.Logic.WebApiHelper;



namespace DraroTra.Controllers
{
    // Controller for File Conversion API
    public partial class FileConversionController : ApiController
    {


        // Return the file conversion logs for reports
        // Admin, SubAdmin only
        // GET /FileConversion/Report/{dataType}
        [HttpGet]
        [Route("Report/{dataType='json'?}")]
        [EnableCors(origins: "*", headers: "*", methods: "*",
            exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnAllFileConversionLogsForReports(string dataType,
            HttpRequestMessage request)
        {
            // Holds first the role-check response and later the formatted report, so one variable
            // carries whichever response is returned.
            HttpResponseMessage result = null;

            var userId = User.Identity.GetUserId();

            // Only Admin and SubAdmin users may call this function
            string[] roles = {"Admin", "SubAdmin"};
            // A non-null response from the helper is returned at once, so callers outside the
            // listed roles never reach the database query.
            result = WebApiHelper.RedirectUnlessInAnyListedRole(User, roles);
            if (result != null)
                return result;

            // Determine the requested dataType
            string returnType = "application/xml";
            // The Accept header can only switch the default from XML to JSON. The dataType segment
            // checked next overrides whatever the header chose.
            if (request.Headers.Accept != null &&
                request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                returnType = "application/json";

            if (dataType != null)
            {
                // Matching ignores case, and an unrecognised value keeps the header-derived type:
                // "PDF" lowercases to "pdf", matches no case, and leaves application/xml or
                // application/json.
                switch (dataType.ToLower())
                {
                    case "xlsx":
                        returnType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        break;

                    case "csv":
                        returnType = "text/csv";
                        break;

                    case "json":
                        returnType = "application/json";
                        break;

                    case "xml":
                        returnType = "application/xml";
                        break;
                }
            }


            // Default paging and ordering values
            int skip = -1;
            // A value of -1 in skip or take means the request supplied none. The ordering defaults
            // here are only starting values, since all of these are passed by ref and may be
            // replaced.
            int take = -1;
            string orderColumn = "TpmSubmitDateTime";
            string orderDir = "desc";
            string search = null;
            Dictionary<string, object> dataTableValues = null;
            // Fills the paging, ordering, search and extra table values from the request through
            // the ref arguments.
            ParseBootstrapTableQueryValues(request, ref skip, ref take,
                ref orderColumn, ref orderDir, ref search, ref dataTableValues);

            // Fall back to a default order column
            if (string.IsNullOrWhiteSpace(orderColumn))
                orderColumn = "UploadDateTime";

            // With the fallback above, a blank column becomes UploadDateTime, which no case in the
            // switches matches, so the default branch sorts by the input file's RequestDateTime. A
            // blank direction becomes desc.
            if (string.IsNullOrWhiteSpace(orderDir))
                orderDir = "desc";


            // If no fields are selected to show in response, return all columns
            List<string> fields = null;
            // The "columns" key is matched in any letter case, and only its first occurrence is
            // used.
            string strFields = request.GetQueryNameValuePairs()
                .Where(a => a.Key.ToLower() == "columns")
                .Select(a => a.Value)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(strFields))
            {
                // Splits on commas, trims, and drops empty entries, so "FileName, ,TpmStatus"
                // yields FileName and TpmStatus.
                fields = strFields.Split(',')
                    .Select(c => c.Trim())
                    .Where(c => !String.IsNullOrEmpty(c))
                    .ToList();
            }


            // Build the result table
            int iTotalItems = 0;
            // Every response starts from these seventeen columns in this order. Columns left
            // unassigned for a row stay DBNull.
            DataTable dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("InputFileId", typeof(string));
            dt.Columns.Add("FileName", typeof(string));
            dt.Columns.Add("FileSize", typeof(string));
            dt.Columns.Add("Type", typeof(string));
            dt.Columns.Add("Description", typeof(string));
            dt.Columns.Add("RequestedBy", typeof(string));
            dt.Columns.Add("RequestDateTime", typeof(DateTime));
            dt.Columns.Add("TpmSubmitDateTime", typeof(DateTime));
            dt.Columns.Add("TpmJobId", typeof(int));
            dt.Columns.Add("TpmCompletedDateTime", typeof(DateTime));
            dt.Columns.Add("TpmStatus", typeof(string));
            dt.Columns.Add("TpmError", typeof(string));
            dt.Columns.Add("OutputFileId", typeof(string));
            dt.Columns.Add("TpmProcess", typeof(string));
            dt.Columns.Add("TpmOptionString", typeof(string));
            dt.Columns.Add("UserSuppliedOptions", typeof(string));
            using (var context = new ApplicationDbContext())
            {
                // Only log entries whose TpmProcess is one of these two values are reported.
                var conversionLogs = context.ConversionLogs.Where(fcl => fcl.TpmProcess == "ProductionLayoutExport" ||
                                                                         fcl.TpmProcess == "SessionCommentsPdf");
                // SelectMany over a filtered set acts as an inner join: a log entry with no input
                // record of matching Id is dropped, and one with several matches appears once per
                // match.
                var results = conversionLogs
                    .SelectMany(fcl => context.TpmInputInfo.Where(uf => uf.Id == fcl.InputFileId),
                        (fcl, uf) => new
                        {
                            fcl = fcl,
                            uf = uf
                        });

                // If a search term is provided, filter results
                if (!string.IsNullOrWhiteSpace(search))
                {
                    // The term and all four fields are lowercased, so "Failed" matches a status of
                    // "failed". A row is kept if any of the four fields contains the term.
                    search = search.ToLower();
                    results = results.Where(a => a.uf.FileName.ToLower().Contains(search) ||
                                                 a.uf.RequestedBy.ToLower().Contains(search) ||
                                                 a.fcl.TpmError.ToLower().Contains(search) ||
                                                 a.fcl.TpmStatus.ToLower().Contains(search));
                }


                // Determine the number of records before lazy loading
                iTotalItems = results.Count();


                // Order and truncate the results
                if (orderDir.StartsWith("desc"))
                {
                    // The direction test above is a case-sensitive prefix check: "desc" or
                    // "descending" sorts downward, while "DESC" or "asc" falls to the ascending
                    // branch. Column names must match exactly, and unknown names sort by
                    // RequestDateTime.
                    switch (orderColumn)
                    {
                        case "Id":
                            results = results.OrderByDescending(a => (a.fcl.Id));
                            break;
                        case "InputFileId":
                            results = results.OrderByDescending(a => (a.fcl.InputFileId));
                            break;
                        case "FileName":
                            results = results.OrderByDescending(a => (a.uf.FileName));
                            break;
                        case "FileSize":
                            results = results.OrderByDescending(a => (a.uf.FileSize));
                            break;
                        case "Type":
                            results = results.OrderByDescending(a => (a.uf.Type));
                            break;
                        case "RequestedBy":
                            results = results.OrderByDescending(a => (a.uf.RequestedBy));
                            break;
                        case "RequestDateTime":
                            results = results.OrderByDescending(a => a.uf.RequestDateTime);
                            break;
                        case "TpmSubmitDateTime":
                            results = results.OrderByDescending(a => a.fcl.TpmSubmitDateTime);
                            break;
                        case "TpmJobId":
                            results = results.OrderByDescending(a => a.fcl.TpmJobId);
                            break;
                        case "TpmCompletedDateTime":
                            results = results.OrderByDescending(a => a.fcl.TpmCompletedDateTime);
                            break;
                        case "TpmStatus":
                            results = results.OrderByDescending(a => a.fcl.TpmStatus);
                            break;
                        case "TpmError":
                            results = results.OrderByDescending(a => a.fcl.TpmError);
                            break;
                        case "OutputFileId":
                            results = results.OrderByDescending(a => a.fcl.OutputFileId);
                            break;
                        case "TpmProcess":
                            results = results.OrderByDescending(a => a.fcl.TpmProcess);
                            break;
                        case "TpmOptionString":
                            results = results.OrderByDescending(a => a.fcl.TpmOptionString);
                            break;
                        case "UserSuppliedOptions":
                            results = results.OrderByDescending(a => a.fcl.UserSuppliedOptions);
                            break;
                        default:
                            results = results.OrderByDescending(a => a.uf.RequestDateTime);
                            break;
                    }
                }
                else
                {
                    // Mirrors the descending switch case by case, with the same default of
                    // RequestDateTime.
                    switch (orderColumn)
                    {
                        case "Id":
                            results = results.OrderBy(a => (a.fcl.Id));
                            break;
                        case "InputFileId":
                            results = results.OrderBy(a => (a.fcl.InputFileId));
                            break;
                        case "FileName":
                            results = results.OrderBy(a => (a.uf.FileName));
                            break;
                        case "FileSize":
                            results = results.OrderBy(a => (a.uf.FileSize));
                            break;
                        case "Type":
                            results = results.OrderBy(a => (a.uf.Type));
                            break;
                        case "RequestedBy":
                            results = results.OrderBy(a => (a.uf.RequestedBy));
                            break;
                        case "RequestDateTime":
                            results = results.OrderBy(a => a.uf.RequestDateTime);
                            break;
                        case "TpmSubmitDateTime":
                            results = results.OrderBy(a => a.fcl.TpmSubmitDateTime);
                            break;
                        case "TpmJobId":
                            results = results.OrderBy(a => a.fcl.TpmJobId);
                            break;
                        case "TpmCompletedDateTime":
                            results = results.OrderBy(a => a.fcl.TpmCompletedDateTime);
                            break;
                        case "TpmStatus":
                            results = results.OrderBy(a => a.fcl.TpmStatus);
                            break;
                        case "TpmError":
                            results = results.OrderBy(a => a.fcl.TpmError);
                            break;
                        case "OutputFileId":
                            results = results.OrderBy(a => a.fcl.OutputFileId);
                            break;
                        case "TpmProcess":
                            results = results.OrderBy(a => a.fcl.TpmProcess);
                            break;
                        case "TpmOptionString":
                            results = results.OrderBy(a => a.fcl.TpmOptionString);
                            break;
                        case "UserSuppliedOptions":
                            results = results.OrderBy(a => a.fcl.UserSuppliedOptions);
                            break;
                        default:
                            results = results.OrderBy(a => a.uf.RequestDateTime);
                            break;
                    }
                }

                // Skip and take come after the count, so iTotalItems stays the filtered total
                // rather than the page size. For example, skip 20 and take 10 return rows 21 to 30
                // of the ordered set.
                if (skip != -1)
                    results = results.Skip(skip);

                if (take != -1)
                    results = results.Take(take);

                // Enumerating here runs the query, while the context is still open inside the
                // using block.
                foreach (var row in results)
                {
                    // Adding a row with no values gives every column its default, DBNull, until it
                    // is assigned below.
                    var dr = dt.Rows.Add();
                    dr["Id"] = row.fcl.Id;
                    dr["InputFileId"] = row.fcl.InputFileId;
                    // If there is no input record, its six columns stay DBNull and only the log
                    // fields are filled.
                    if (row.uf != null)
                    {
                        if (row.uf.FileName != null)
                            dr["FileName"] = row.uf.FileName;
                        dr["FileSize"] = row.uf.FileSize;
                        if (row.uf.Description != null)
                            dr["Description"] = row.uf.Description;
                        if (row.uf.Type != null)
                            dr["Type"] = row.uf.Type;
                        if (row.uf.RequestedBy != null)
                            dr["RequestedBy"] = row.uf.RequestedBy;
                        if (row.uf.RequestDateTime.HasValue)
                            dr["RequestDateTime"] = row.uf.RequestDateTime;
                    }

                    // Nullable dates are written only when present, leaving DBNull otherwise.
                    if (row.fcl.TpmSubmitDateTime.HasValue)
                        dr["TpmSubmitDateTime"] = row.fcl.TpmSubmitDateTime;
                    dr["TpmJobId"] = row.fcl.TpmJobId;
                    if (row.fcl.TpmCompletedDateTime.HasValue)
                        dr["TpmCompletedDateTime"] = row.fcl.TpmCompletedDateTime;
                    // Empty strings are treated like null here, so an empty status or error stays
                    // DBNull.
                    if (!string.IsNullOrEmpty(row.fcl.TpmStatus))
                        dr["TpmStatus"] = row.fcl.TpmStatus;
                    if (!string.IsNullOrEmpty(row.fcl.TpmError))
                        dr["TpmError"] = row.fcl.TpmError;
                    dr["OutputFileId"] = row.fcl.OutputFileId;
                    dr["TpmProcess"] = row.fcl.TpmProcess;
                    dr["TpmOptionString"] = row.fcl.TpmOptionString;
                    dr["UserSuppliedOptions"] = row.fcl.UserSuppliedOptions;
                    // Marks the row Unchanged so the table carries no pending edits.
                    dr.AcceptChanges();
                }
            }


            // Requested names absent from the table are dropped. If none remain, the full table is
            // kept rather than an empty one.
            if (fields != null && fields.Count > 0)
            {
                var columnsToKeep = fields
                    .Where(c => dt.Columns.Contains(c))
                    .ToArray();
                if (columnsToKeep.Length > 0)
                {
                    // ToTable builds a new table, so the original name is saved here and set on
                    // the copy afterwards.
                    string tableName = dt.TableName;
                    // Passing false keeps duplicate rows, and the new table's columns follow the
                    // order of the request, so "TpmStatus,Id" puts TpmStatus first.
                    dt = dt.DefaultView.ToTable(false, columnsToKeep);
                    dt.TableName = tableName;
                }
            }


            // Respond to the request in the requested format
            if (returnType.Contains("application/json"))
            {
                // Paging information is flagged only when both skip and take were supplied. The
                // total count goes to the serializer together with the page.
                bool hasPaging = (skip != -1 && take != -1);
                result = WebApiHelper.DataTableToJsonResponse(dt, hasPaging, iTotalItems, true);
            }
            else if (returnType == "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
            {
                // The spreadsheet gets the table as built, with no paging flag or total count.
                result = WebApiHelper.DataTableToMsExcelResponse(dt);
            }
            else if (returnType == "text/csv")
            {
                // CSV output likewise receives only the table.
                result = WebApiHelper.DataTableToCsvResponse(dt);
            }
            else // default to xml, just in case
            {
                // Any other type, including the application/xml default, comes here and gets the
                // same paging flag and total as the JSON branch.
                bool hasPaging = (skip != -1 && take != -1);
                // Passes "UploadHistory" as the name for the XML output.
                result = WebApiHelper.DataTableToXmlResponse(dt, "UploadHistory",
                    true, hasPaging, iTotalItems);
            }

            // Only one branch above assigns result, so exactly one response is produced for each
            // request that passed the role check.
            return result;
        }
    }
}
