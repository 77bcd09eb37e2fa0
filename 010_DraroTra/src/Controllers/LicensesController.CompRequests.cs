/*
 * Serves a web API endpoint that lists license-bearing registration requests with their machine
 * and customer details, formatted as JSON, XML, CSV or Excel. It first checks, in order, the
 * caller's role, the request content, server startup state and the licensing mode, and returns
 * early with the first failing response. It then picks an output format from the Accept header and
 * the route value, reads an optional column list from the query string, and fills a DataTable from
 * the database. Finally it narrows the table to the requested columns and hands it to a
 * WebApiHelper formatter that matches the chosen content type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Licensing;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class LicensesController : ApiController
    {
        [HttpGet]
        [Route("RequestsComp/{dataType='json'?}")]
        [EnableCors(origins: "*", methods: "*", headers: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetCompRequests(string dataType, System.Net.Http.HttpRequestMessage request)
        {
            HttpResponseMessage rMessage = null;
            // Role check runs before anything else, so a caller without the role gets its response
            // without the request content or server state being examined.
            rMessage = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (rMessage != null) return rMessage;
            rMessage = WebApiHelper.RedirectNullContent(request);
            if (rMessage != null) return rMessage;
            // Until the startup step that checks FlexLM licenses has completed, the endpoint
            // answers 503 rather than reading data.
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                rMessage = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                rMessage.Content = new StringContent("Server is starting");
                return rMessage;
            }
            // Requests only exist in device-based licensing mode, so other modes get 501.
            if (!Global.FlexLicManager.DeviceBasedLicensing)
            {
                rMessage = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                rMessage.Content = new StringContent("Device based licensing is not implemented.");
                return rMessage;
            }
            // XML is the default, an Accept of application/json switches to JSON, and a recognised
            // dataType route value overrides both; an unrecognised dataType keeps the Accept-based
            // choice.
            var contentType = "application/xml";
            if (request.Headers.Accept != null && request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
            {
                contentType = "application/json";
            }
            if (dataType != null)
            {
                switch (dataType.ToLower())
                {
                    case "xlsx":
                        contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                        break;
                    case "csv":
                        contentType = "text/csv";
                        break;
                    case "json":
                        contentType = "application/json";
                        break;
                    case "xml":
                        contentType = "application/xml";
                        break;
                    default:
                        break;
                }
            }            
            var requestColNames = new List<string>();
            // Only the first "columns" query parameter is used, matched case-insensitively; for
            // example "RequestId, ,UserName" becomes [RequestId, UserName], since names are
            // trimmed and blanks dropped.
            string requestColNamesStr = request.GetQueryNameValuePairs().Where(a => a.Key.ToLower() == "columns").Select(a => a.Value).FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(requestColNamesStr))
            {
                requestColNames = requestColNamesStr.Split(',').Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToList();
            }
            // The column names added here are the only names the "columns" filter can select.
            var dt = new DataTable();
            dt.Columns.Add("RequestId", typeof(string));
            dt.Columns.Add("RequestDate", typeof(DateTime));
            dt.Columns.Add("MachineId", typeof(string));
            dt.Columns.Add("CustomerId", typeof(string));
            dt.Columns.Add("LicenceId", typeof(string));
            dt.Columns.Add("UserName", typeof(string));
            dt.Columns.Add("MachineType", typeof(string));
            dt.Columns.Add("MachineDesc", typeof(string));
            dt.Columns.Add("CustomerContact", typeof(string));
            dt.Columns.Add("CustomerCompany", typeof(string));
            dt.Columns.Add("CustomerEmail", typeof(string));
            using (var context = new ApplicationDbContext())
            {
                // Only requests with a license are listed, and DefaultIfEmpty makes the machine
                // and customer joins left outer joins, so a request keeps its row when either is
                // missing and those fields come back null.
                var rows = from rr in context.RegistrationRequests
                           where rr.LicenseId != null
                           from m in context.Machines
                             .Where(a => a.Id == rr.MachineId)
                             .DefaultIfEmpty()
                           from c in context.Customers
                             .Where(a => a.Id == rr.CustomerId)
                             .DefaultIfEmpty()
                           select new
                           {
                               rr.Id,
                               rr.LicenseId,
                               rr.RequestDate,
                               rr.MachineType,
                               rr.UserName,
                               rr.MachineId,
                               rr.CustomerId,
                               m.Description,
                               c.CompanyName,
                               c.ContactName,
                               c.EmailAddress
                           };
                foreach (var rr in rows)
                {
                    var dr = dt.Rows.Add();
                    // The numeric Id is zero-padded to ten digits behind the "AR" prefix, so Id 42
                    // becomes "AR0000000042".
                    dr["RequestId"] = "AR" + rr.Id.ToString("D10");
                    dr["RequestDate"] = rr.RequestDate;
                    dr["MachineId"] = rr.MachineId;
                    dr["CustomerId"] = rr.CustomerId;
                    dr["LicenceId"] = rr.LicenseId;
                    dr["UserName"] = rr.UserName;
                    dr["MachineType"] = rr.MachineType;
                    dr["MachineDesc"] = rr.Description;
                    dr["CustomerContact"] = rr.ContactName;
                    dr["CustomerCompany"] = rr.CompanyName;
                    dr["CustomerEmail"] = rr.EmailAddress;
                    // Marks the row as unchanged, so the table carries no pending-add state.
                    dr.AcceptChanges();
                }
            }
            if (requestColNames != null && requestColNames.Count > 0)
            {
                // Requested names that match no column are dropped, and if none match, the full
                // table is returned instead of an empty one.
                var usColumns = requestColNames.Where(c => dt.Columns.Contains(c)).ToArray();
                if (usColumns.Length > 0)
                {
                    var tn = dt.TableName;
                    // ToTable builds a new table with the columns in the requested order, and the
                    // old table name is copied onto it because the new table does not carry that
                    // name.
                    dt = dt.DefaultView.ToTable(false, usColumns);
                    dt.TableName = tn;
                }
            }
            // The switch keys on the same content-type strings set above; any other value falls to
            // XML, where each row is written as a "Request" element.
            switch (contentType)
            {
                case "application/json":
                    rMessage = WebApiHelper.DataTableToJsonResponse(dt, false, 0, true);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    rMessage = WebApiHelper.DataTableToMsExcelResponse(dt);
                    break;
                case "text/csv":
                    rMessage = WebApiHelper.DataTableToCsvResponse(dt);
                    break;
                default:
                    rMessage = WebApiHelper.DataTableToXmlResponse(dt, "Request", true, false, 0);
                    break;
            }
            return rMessage;
        }

    }
}
