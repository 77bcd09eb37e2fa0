/*
 * Serves the registration requests that are not yet tied to a license, as JSON, XML, CSV or an
 * Excel workbook. The method first runs a series of gate checks, each of which can end the call
 * early with its own response. It then chooses an output format and reads an optional column list
 * from the query. Next it loads the requests, joined to their machines and customers, into a
 * DataTable, trims that table to the requested columns, and hands it to the WebApiHelper
 * serializer that matches the chosen format.
 */
using DraroTra.Logic;
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace DraroTra.Controllers
{
    /// <summary>
    /// The Main API for licenses in the Theorem Licence Server
    /// </summary>
    public partial class LicensesController : ApiController
    {
        /// <summary>
        /// Returns License Requests 
        /// </summary>
        [Route("Requests/{dataType='json'?}")]
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetRequests(string dataType, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Assigning inside the condition keeps the helper's response so it can be returned
            // unchanged; a null result means the check passed and the method goes on.
            if ((response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter")) != null)
                return response;

            if ((response = WebApiHelper.RedirectNullContent(request)) != null)
                return response;

            // Until this startup step has finished, callers get 503 with a short message instead
            // of a list built before licensing is ready.
            if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            // When the licence manager does not use device-based licensing there are no requests
            // to serve, so the call ends with 501.
            if (!Global.FlexLicManager.DeviceBasedLicensing)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("Device based licensing is not implemented.");
                return response;
            }

            // XML is the default; an Accept header that lists application/json switches the result
            // to JSON.
            string responseType = "application/xml";

            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    responseType = "application/json";
            }

            // A recognised route segment overrides the header choice, while an unknown value such
            // as "pdf" leaves the header-based type in place.
            if (dataType != null)
            {
                switch (dataType.ToLower())
                {
                    case "xlsx": responseType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"; break;
                    case "csv": responseType = "text/csv"; break;
                    case "json": responseType = "application/json"; break;
                    case "xml": responseType = "application/xml"; break;

                }
            }

            List<string> columns = null;

            // The query key is matched case-insensitively, and only the first "columns" value is
            // used.
            string columnsString = request.GetQueryNameValuePairs().Where(a => a.Key.ToLower() == "columns").Select(a=>a.Value).FirstOrDefault();

            if(!string.IsNullOrWhiteSpace(columnsString))
            {
                // For example, "UserName, ,RequestDate" becomes ["UserName", "RequestDate"],
                // because each part is trimmed and empty entries are dropped.
                columns = columnsString.Split(',').Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToList();
            }

            DataTable dt = new DataTable("Requests");

            dt.Columns.Add("RequestId", typeof(string));
            dt.Columns.Add("RequestDate", typeof(DateTime));
            dt.Columns.Add("UserName", typeof(string));
            dt.Columns.Add("MachineType", typeof(string));
            dt.Columns.Add("MachineId", typeof(string));
            dt.Columns.Add("MachineDesc", typeof(string));
            dt.Columns.Add("CustomerId", typeof(string));
            dt.Columns.Add("CustomerContact", typeof(string));
            dt.Columns.Add("CustomerCompany", typeof(string));
            dt.Columns.Add("CustomerEmail", typeof(string));      

            using (var context = new EFContext.Application.ApplicationDbContext())
            {
                // Only requests with no LicenseId are selected, and DefaultIfEmpty turns both
                // joins into left joins. A request with no matching machine or customer is
                // therefore still listed, with null description and customer fields.
                var requests = from rr in context.RegistrationRequests
                               where rr.LicenseId == null
                               from m in context.Machines.Where(a=>a.Id == rr.MachineId).DefaultIfEmpty()
                               from c in context.Customers.Where(a=>a.Id == rr.CustomerId).DefaultIfEmpty()
                               select new {
                                   Id = rr.Id,
                                   RequestDate = rr.RequestDate,
                                   MachineType = rr.MachineType,
                                   UserName = rr.UserName,
                                   MachineId = rr.MachineId,
                                   CustomerId = rr.CustomerId,
                                   MachineDesc = m.Description,
                                   CustomerCompany = c.CompanyName,
                                   CustomerContact = c.ContactName,
                                   CustomerEmail = c.EmailAddress
                               };

                foreach(var requestRow in requests)                
                {   
                    DataRow dr = dt.Rows.Add();
                    // "D10" zero-pads the id to ten digits, so an id of 42 becomes "AR0000000042".
                    dr["RequestId"] = "AR" + requestRow.Id.ToString("D10");
                    dr["RequestDate"] = requestRow.RequestDate;
                    dr["UserName"] = requestRow.UserName;
                    dr["MachineType"] = requestRow.MachineType;
                    dr["MachineId"] = requestRow.MachineId;
                    dr["CustomerId"] = requestRow.CustomerId;
                    dr["MachineDesc"] = requestRow.MachineDesc;
                    dr["CustomerContact"] = requestRow.CustomerContact;
                    dr["CustomerCompany"] = requestRow.CustomerCompany;
                    dr["CustomerEmail"] = requestRow.CustomerEmail;
                    dr.AcceptChanges();
                }                
            }

            if(columns != null && columns.Count > 0)
            {
                // Unknown column names are dropped and the query's order is kept; if none of the
                // names match, the full table is returned.
                var selectColumns = columns.Where(c=>dt.Columns.Contains(c)).ToArray();

                if(selectColumns.Length > 0)
                {
                    string tableName = dt.TableName;
                    dt = dt.DefaultView.ToTable(false, selectColumns);
                    // The name "Requests" is set again on the trimmed table so the serializers
                    // receive the same table name as the untrimmed path.
                    dt.TableName = tableName;
                }

            }

            // XML is the fallback branch, so any type not listed here is serialized as XML, with
            // "Request" passed to the helper.
            switch (responseType)
            {
                case "application/json": response = WebApiHelper.DataTableToJsonResponse(dt); break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet": response = WebApiHelper.DataTableToMsExcelResponse(dt); break;
                case "text/csv": response = WebApiHelper.DataTableToCsvResponse(dt); break;
                default: response = WebApiHelper.DataTableToXmlResponse(dt, "Request"); break;
            }
            
            return response;
        }
    }
}
