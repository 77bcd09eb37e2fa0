/*
 * Serves an Admin/SubAdmin-only timeline of uploaded files within a look-back window of days,
 * either as JSON or as a downloadable table. The action checks roles, then parses and validates
 * column filters. It then fills a nine-column DataTable from one database query, chosen by the
 * UserId and Country query values; an unfiltered query is used when neither narrows the set.
 * Column filters prune the filled table afterwards. When a dataType segment is present, the rows
 * are sorted newest first, cut to the requested columns and handed to DownloadResponse; otherwise
 * the whole table is serialized to JSON.
 */
using CredentialManagement;
using FlexLm1117;
using Microsoft.AspNet.Identity;
using NodaTime;
using NodaTime.Extensions;
using System.Collections.Generic;
using System.Linq.Expressions;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;
using System.Data;
using Newtonsoft.Json;
using Microsoft.AspNet.Identity.EntityFramework;
using DraroTra.EFModels.Tracking;

namespace DraroTra.Controllers
{
    public partial class GraphDataController : ApiController
    {
        /// <summary>
        /// Both UploadTimeline and UploadTimeline/{dataType} reach this action, and any non-empty
        /// dataType turns the result from JSON into a file download. CORS accepts any origin and
        /// exposes the ETag header to browser scripts.
        /// </summary>
        [HttpGet]
        [Route("UploadTimeline/{dataType?}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetFileUploadTimeline(HttpRequestMessage request, string dataType = null)
        {
            HttpResponseMessage response = null;

            // role check
            response = WebApiHelper.RedirectUnlessInAnyListedRole(User, new string[] { "Admin", "SubAdmin" });
            // A non-null result from the role helper is returned unchanged and ends the request
            // before any parsing or database work; null means the caller may continue.
            if (response != null)
            {
                return response;
            }

            // get requested columns
            List<string> requestedColumns = WebApiHelper.ParseRequestedColumnsQueryValue(request);

            // get column filters
            Dictionary<string, List<string>> columnFilters;
            string columnFiltersParsingError;
            bool columnFiltersParsedFine = WebApiHelper.ParseColumnFiltersQueryValue(request, out columnFilters, out columnFiltersParsingError);

            // A filter string that cannot be parsed is answered with a bad request carrying the
            // parser's message, before the table or database is touched.
            if (!columnFiltersParsedFine)
            {
                return WebApiHelper.RedirectBadRequestInvalidInput(request, columnFiltersParsingError);
            }

            // ignore the "dataType" parameter, if any, from the HTTP Request Headers
            if (request.Headers.Accept != null)
            {
                request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
            }

            // determine user's ID and role membership
            string currentUserId = User.Identity.GetUserId();
            string currentUserName = User.Identity.GetUserName();
            bool isAdmin = User.IsInRole("Admin");

            // get request query parameters
            KeyValuePair<string, string>[] requestParams = request.GetQueryNameValuePairs().ToArray();
            // Query keys are matched case-insensitively, so days=7 and DAYS=7 both work; if a key
            // repeats, the first value wins, and a missing key yields null.
            var daysValueText = requestParams.Where(a => string.Compare(a.Key, "Days", true) == 0).Select(a => a.Value).FirstOrDefault();
            var countryCodeParam = requestParams.Where(a => string.Compare(a.Key, "Country", true) == 0).Select(a => a.Value).FirstOrDefault();
            var countryCode = countryCodeParam;
            var filterByUserId = requestParams.Where(a => string.Compare(a.Key, "UserId", true) == 0).Select(a => a.Value).FirstOrDefault();
            var userFilter = filterByUserId;
            
            // An empty UserId such as ?UserId= is treated as absent, so the request falls through
            // to the Country logic instead of searching for a blank user.
            if (string.IsNullOrEmpty(userFilter))
            {
                userFilter = null; // default to no user filter
            }

            // create "UploadedFiles" dataTable
            DataTable dataSourceTable = new DataTable($"UploadedFiles");

            // add every column that datatable should expect to see:
            dataSourceTable.Columns.Add("filename", typeof(string));
            dataSourceTable.Columns.Add("filesize", typeof(string));
            dataSourceTable.Columns.Add("filetype", typeof(string));
            dataSourceTable.Columns.Add("filetypefull", typeof(string));
            dataSourceTable.Columns.Add("filesizenoncompressed", typeof(long));
            dataSourceTable.Columns.Add("uploadedby", typeof(string));
            dataSourceTable.Columns.Add("country", typeof(string));
            // The same upload instant is stored twice: value keeps the DateTime for sorting and
            // export, while uploaddatetime holds an ISO-8601 string for the JSON output. The
            // download path drops the string and renames value to take its place.
            dataSourceTable.Columns.Add("value", typeof(DateTime));
            dataSourceTable.Columns.Add($"uploaddatetime", typeof(string));

            // validate the filtering columns exist in the datatable
            
            List<string> columnFiltersValidationErrors = WebApiHelper.ValidateColumnFilters(dataSourceTable, columnFilters);

            // Filters are checked only against the column schema, before any rows exist, so a
            // filter on an unknown column fails before the database is queried.
            if (columnFiltersValidationErrors.Count > 0)
            {
                return WebApiHelper.RedirectBadRequestInvalidInput(request, columnFiltersValidationErrors);
            }
 
            // determine date range: datetimeNow to datetimeDaysAgo
            var datetimeNow = DateTime.Now;
            if (string.IsNullOrEmpty(daysValueText))
            {
                daysValueText = "30"; // default to last 30 days
            }
            // The window runs from now minus whole days up to now, and both ends are inclusive in
            // the queries below. Days=7, for example, gives a lower bound 7×24 hours earlier. Text
            // that is not an integer makes int.Parse throw. A negative number pushes the lower
            // bound past now, so no upload matches.
            var datetimeDaysAgo = datetimeNow.Subtract(new TimeSpan(int.Parse(daysValueText), 0, 0, 0));

            // based on query parameters: which filters to add?
            bool filterByCountry = false;
            // filterByCountry works as a "table already filled" flag: every branch that loads rows
            // sets it to true. Country=All and the no-filter case leave it false, so the fallback
            // below loads every upload in the window.
            string userEmail;
            using (var context = new ApplicationDbContext())
            {
                if (!string.IsNullOrEmpty(userFilter))
                {
                    // FILTER ON THIS USER

                    var userProfile = context.UserProfiles.Where(a => a.Id.Equals(userFilter)).Select(a => new { a.EmailAddress, a.CountryCode }).FirstOrDefault();

                    // If no profile has the requested Id, both the email and the country come out
                    // null.
                    userEmail = userProfile?.EmailAddress;
                    // The country name is resolved once for the whole loop, because every row in
                    // this branch belongs to the same user; a blank or missing code leaves it
                    // null.
                    var userCountry = string.IsNullOrWhiteSpace(userProfile?.CountryCode) ? null : CountrySelectionHelper.GetInstance().GetCountryNameFromISOCode(userProfile.CountryCode);
                    filterByCountry = true;

                    // Uploads are tied to a user by comparing UploadedBy with the profile's email
                    // address, not by user Id.
                    var uploadedFilesQuery = context.UploadedFiles
                        .Where(uf => uf.UploadedBy.Equals(userEmail)
                            && (datetimeDaysAgo <= uf.UploadDateTime && uf.UploadDateTime <= datetimeNow))
                        .Select(i => new { i })
                        ;

                    foreach (var file in uploadedFilesQuery)
                    {
                        // Rows.Add() appends an empty row first and its cells are filled
                        // afterwards. AcceptChanges then marks the finished row Unchanged instead
                        // of Added.
                        DataRow newRowFileInfo = dataSourceTable.Rows.Add();

                        // "filename"
                        newRowFileInfo["filename"] = file.i.FileName;

                        // "filesize"
                        newRowFileInfo["filesize"] = file.i.FileSize;

                        // "filetype"
                        newRowFileInfo["filetype"] = file.i.CadFormat;

                        // "filetypefull"
                        newRowFileInfo["filetypefull"] = file.i.CadFormatFull;

                        // "filesizenoncompressed"
                        newRowFileInfo["filesizenoncompressed"] = file.i.FileSizeNonCompressed;

                        // "uploadedby"
                        newRowFileInfo["uploadedby"] = file.i.UploadedBy;

                        // "country"
                        newRowFileInfo["country"] = userCountry;

                        // "value"
                        newRowFileInfo["value"] = file.i.UploadDateTime;

                        // "uploaddatetime
                        newRowFileInfo["uploaddatetime"] = file.i.UploadDateTime?.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"); // ISO-8601 format
                        newRowFileInfo.AcceptChanges();
                    }
                }
                else if (!string.IsNullOrEmpty(countryCode))
                {
                    // Both keywords are compared case-sensitively, so "all" or "unspecified" would
                    // be looked up as a literal country code.
                    if (countryCode.Equals("All"))
                    {
                        // include all users' uploaded files (not filtered by country)

                    }
                    else if (countryCode.Equals("Unspecified"))
                    {
                        // only include uploaded files of users who have NOT selected a country

                        filterByCountry = true;

                        // An upload is kept when no profile with the uploader's email has a
                        // country code. Uploads by emails that have no profile at all also pass,
                        // because All holds over zero matching profiles.
                        var uploadedFilesQuery = context.UploadedFiles
                            .Where(uf => context.UserProfiles.All(a => !a.EmailAddress.Equals(uf.UploadedBy) || a.CountryCode == null)
                                && (datetimeDaysAgo <= uf.UploadDateTime && uf.UploadDateTime <= datetimeNow))
                            .Select(i => new { i })
                            ;

                        foreach (var file in uploadedFilesQuery)
                        {
                            DataRow newRowFileInfo = dataSourceTable.Rows.Add();

                            // "filename"
                            newRowFileInfo["filename"] = file.i.FileName;

                            // "filesize"
                            newRowFileInfo["filesize"] = file.i.FileSize;

                            // "filetype"
                            newRowFileInfo["filetype"] = file.i.CadFormat;

                            // "filetypefull"
                            newRowFileInfo["filetypefull"] = file.i.CadFormatFull;

                            // "filesizenoncompressed"
                            newRowFileInfo["filesizenoncompressed"] = file.i.FileSizeNonCompressed;

                            // "uploadedby"
                            newRowFileInfo["uploadedby"] = file.i.UploadedBy;

                            // "country"
                            newRowFileInfo["country"] = null;

                            // "value"
                            newRowFileInfo["value"] = file.i.UploadDateTime;

                            // "uploaddatetime
                            newRowFileInfo["uploaddatetime"] = file.i.UploadDateTime?.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"); // ISO-8601 format

                            newRowFileInfo.AcceptChanges();
                        }
                    }
                    else
                    {
                        // only include uploaded files of users who are assigned to the requested Country

                        filterByCountry = true;

                        // The email-to-country-code map is loaded once, so each row can find its
                        // country without a query of its own.
                        var emailToCountryMap = GetCountryCodesByEmail(context);
                        

                        // The requested code is compared exactly as sent against profile country
                        // codes; an upload qualifies when any profile with that code has the
                        // uploader's email.
                        var uploadedFilesQuery = context.UploadedFiles
                            .Where(uf => context.UserProfiles.Any(a => a.CountryCode.Equals(countryCode) && a.EmailAddress.Equals(uf.UploadedBy))
                                && (datetimeDaysAgo <= uf.UploadDateTime && uf.UploadDateTime <= datetimeNow))
                            .Select(j => new { j })
                            ;


                        foreach (var file in uploadedFilesQuery)
                        {
                            DataRow newRowFileInfo = dataSourceTable.Rows.Add();

                            // "filename"
                            newRowFileInfo["filename"] = file.j.FileName;

                            // "filesize"
                            newRowFileInfo["filesize"] = file.j.FileSize;

                            // "filetype"
                            newRowFileInfo["filetype"] = file.j.CadFormat;

                            // "filetypefull"
                            newRowFileInfo["filetypefull"] = file.j.CadFormatFull;

                            // "filesizenoncompressed"
                            newRowFileInfo["filesizenoncompressed"] = file.j.FileSizeNonCompressed;

                            // "uploadedby"
                            newRowFileInfo["uploadedby"] = file.j.UploadedBy;

                            // "country"
                            emailToCountryMap.TryGetValue(file.j.UploadedBy ?? "", out var userCountry);
                            // The null-coalesced key keeps a null uploader from being used as a
                            // lookup key. A missed lookup or a blank code leaves the country cell
                            // null instead of passing it to the name lookup.
                            if (!string.IsNullOrWhiteSpace(userCountry))
                            {
                                newRowFileInfo["country"] = CountrySelectionHelper.GetInstance().GetCountryNameFromISOCode(userCountry);
                            }
                            else
                            {
                                newRowFileInfo["country"] = null;
                            }
                            

                            // "value"
                            newRowFileInfo["value"] = file.j.UploadDateTime;

                            // "uploaddatetime
                            newRowFileInfo["uploaddatetime"] = file.j.UploadDateTime?.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"); // ISO-8601 format

                            newRowFileInfo.AcceptChanges();
                        }
                    }

                }
                else
                {
                    filterByCountry = false;
                }

                // Reached for Country=All or when neither UserId nor Country was given; only the
                // date window limits the rows.
                if (!filterByCountry)
                {
                    // fill datatable with all uploaded files (not filtered by user or by country)
                    var emailToCountryMap = GetCountryCodesByEmail(context);
                    // This query has no user or country condition, so the country of each row
                    // comes from the email map alone.
                    var uploadedFilesQuery = context.UploadedFiles.Where(uf => datetimeDaysAgo <= uf.UploadDateTime && uf.UploadDateTime <= datetimeNow).Select(i => new { i });

                    foreach(var file in uploadedFilesQuery)
                    {
                        DataRow newRowFileInfo = dataSourceTable.Rows.Add();

                        // "filename"
                        newRowFileInfo["filename"] = file.i.FileName;

                        // "filesize"
                        newRowFileInfo["filesize"] = file.i.FileSize;

                        // "filetype"
                        newRowFileInfo["filetype"] = file.i.CadFormat;

                        // "filetypefull"
                        newRowFileInfo["filetypefull"] = file.i.CadFormatFull;

                        // "filesizenoncompressed"
                        newRowFileInfo["filesizenoncompressed"] = file.i.FileSizeNonCompressed;

                        // "uploadedby"
                        newRowFileInfo["uploadedby"] = file.i.UploadedBy;

                        // "country"
                        emailToCountryMap.TryGetValue(file.i.UploadedBy ?? "", out var userCountry);
                        if (!string.IsNullOrWhiteSpace(userCountry))
                        {
                            newRowFileInfo["country"] = CountrySelectionHelper.GetInstance().GetCountryNameFromISOCode(userCountry);
                        }
                        else
                        {
                            newRowFileInfo["country"] = null;
                        }

                        // "value"
                        newRowFileInfo["value"] = file.i.UploadDateTime;

                        // "uploaddatetime
                        newRowFileInfo["uploaddatetime"] = file.i.UploadDateTime?.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"); // ISO-8601 format
                        newRowFileInfo.AcceptChanges();
                    }
                }
            }

            // if any filters need to be applied to the server data:
            //  1) gather the filter data
            //  2) remove rows that do not pass the filter

            WebApiHelper.RemoveRowsNotMatchingColumnFilters(dataSourceTable, columnFilters);

            // if client wants to download this table as a file:
            //  1) change the timestamp column (to reduce column/cell header name overload)
            //  2) sort by timestamp descending
            //  3) return only the requested columns
            //  4) return the data as a CSV or XLSX file, depending on what the user requested in the URL path
            if (!string.IsNullOrEmpty(dataType))
            {
                // change/rename the timestamp column
                dataSourceTable.Columns.Remove("uploaddatetime");
                // After the string copy is dropped, the DateTime column takes over the
                // uploaddatetime name. The export keeps the same header, and the sort below orders
                // by real date rather than by text.
                dataSourceTable.Columns["value"].ColumnName = "uploaddatetime";

                // sort the data
                dataSourceTable.DefaultView.Sort = $"uploaddatetime DESC";

                // DefaultView.ToTable copies the rows in the view's sorted order, so the
                // newest-first order survives into the reduced table. Requested columns are
                // applied only on this download path.
                dataSourceTable = WebApiHelper.ReduceToRequestedColumns(dataSourceTable.DefaultView.ToTable(), requestedColumns);

                // The table, the requested dataType and the "Upload" label go to DownloadResponse,
                // which builds the file response.
                return DownloadResponse(request, dataSourceTable, dataType, "Upload");
            }

            // create the Json encoded String from the DataTable and send the string as the HTTP response from this method call:
            // REF: https://docs.microsoft.com/en-us/archive/msdn-magazine/2012/february/asp-net-getting-started-with-the-aspnet-web-api-and-json
            string json = JsonHelper.SerializeDataTableAsJsonString(dataSourceTable, false, true, true, true);

            // The JSON path ignores requestedColumns and returns all nine columns, including both
            // value and uploaddatetime, in the order the queries produced them without any sort
            // applied.
            response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            // The serialized table is sent as UTF-8 with an application/json content type and
            // status 200.
            response.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            return response;
        }
    }
}
