/*
 * Serves multi-user session event logs over HTTP GET, reading them from the database and returning
 * them as JSON or XML. The overload without an id returns every log entry across all sessions,
 * joined to users to add an email address. The overload taking instanceId returns only entries for
 * that session instance, with fewer columns. Both build a DataTable sorted by DateTime ascending,
 * rename it, and pass it to WebApiHelper, defaulting to XML.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.Logic;
using DraroTra.Models;

namespace DraroTra.Controllers;

public partial class MultiUserSessionController : ApiController
{

    [HttpGet]
    [Route("Logs")]
    [Route("~/MultiUserSession/Logs")]
    [EnableCors("*", "*", "*", "ETag")]
    public HttpResponseMessage GetActivityLogForSession(HttpRequestMessage request)
    {
        HttpResponseMessage response = null;

        string mimeType = "application/xml";

        if (request.Headers.Accept != null && request.Headers.Accept.Where((MediaTypeWithQualityHeaderValue a) => a.MediaType == "application/json").Any())
            mimeType = "application/json";

        // These columns, in this order, are the fields that end up in the serialized response.
        DataTable logDataTable = new DataTable("Logs");
        logDataTable.Columns.Add("Id", typeof(string));
        logDataTable.Columns.Add("SessionName", typeof(string));
        logDataTable.Columns.Add("SessionInstanceId", typeof(string));
        logDataTable.Columns.Add("DateTime", typeof(DateTime));
        logDataTable.Columns.Add("Category", typeof(string));
        logDataTable.Columns.Add("Name", typeof(string));
        logDataTable.Columns.Add("SuppliedData", typeof(string));
        logDataTable.Columns.Add("IsUserAction", typeof(bool));
        logDataTable.Columns.Add("UserEmail", typeof(string));

        using (ApplicationDbContext context = new ApplicationDbContext())
        {
            // The from/DefaultIfEmpty pattern is a left outer join, so log entries whose UserId
            // matches no user are still returned.
            var entries = from al in context.MultiUserSessionEventLogs
                          from u in context.Users.Where(u => u.Id == al.UserId).DefaultIfEmpty()

                          orderby al.DateTime ascending
                          select new
                          {
                              Id = al.Id,
                              DateTime = al.DateTime,
                              Category = al.Category,
                              Name = al.Name,
                              SuppliedData = al.SuppliedData,
                              SessionName = al.SessionName,
                              SessionInstanceId = al.SessionInstanceId,
                              IsUserAction = al.IsUserAction,
                              Email = u.Email
                          };

            // Enumerating runs the query, so the loop must stay inside the using block while the
            // context is open.
            foreach (var entry in entries)
            {
                DataRow row = logDataTable.Rows.Add();

                row["Id"] = entry.Id;
                row["DateTime"] = entry.DateTime;
                row["Category"] = entry.Category;
                row["Name"] = entry.Name;
                row["SuppliedData"] = entry.SuppliedData;
                row["SessionName"] = entry.SessionName;
                row["SessionInstanceId"] = entry.SessionInstanceId;
                row["IsUserAction"] = entry.IsUserAction;
                row["UserEmail"] = entry.Email;
                // This marks each filled row Unchanged, so the table carries no pending Added rows
                // when it is serialized.
                row.AcceptChanges();
            }
        }

        // Renaming after filling makes the serializers see ArrayOfSessionEvent. The XML helper
        // also gets SessionEvent as its second argument.
        logDataTable.TableName = "ArrayOfSessionEvent";

        // mimeType only ever holds one of the two literals set above, so Contains acts as an
        // equality test here.
        if (mimeType.Contains("application/json"))
        {
            response = WebApiHelper.DataTableToJsonResponse(logDataTable, false, 0, true);
        }
        else
        {
            response = WebApiHelper.DataTableToXmlResponse(logDataTable, @"SessionEvent", true, false, 0);
        }

        return response;
    }


    [HttpGet]
    [Route("{instanceId}/Logs")]
    [Route("~/MultiUserSession/{instanceId}/Logs")]
    [EnableCors("*", "*", "*", "ETag")]
    public HttpResponseMessage GetActivityLogForSession(string instanceId, HttpRequestMessage request)
    {
        HttpResponseMessage response = null;

        string mimeType = "application/xml";

        if (request.Headers.Accept != null && request.Headers.Accept.Where((MediaTypeWithQualityHeaderValue a) => a.MediaType == "application/json").Any())
            mimeType = "application/json";

        DataTable logDataTable = new DataTable("Logs");
        // Unlike the all-sessions overload, this table has no Id, SessionName, IsUserAction or
        // UserEmail columns.
        logDataTable.Columns.Add("SessionInstanceId", typeof(string));
        logDataTable.Columns.Add("DateTime", typeof(DateTime));
        logDataTable.Columns.Add("Category", typeof(string));
        logDataTable.Columns.Add("Name", typeof(string));
        logDataTable.Columns.Add("SuppliedData", typeof(string));

        using (ApplicationDbContext context = new ApplicationDbContext())
        {
            // If no instance has this id, the join yields nothing and an empty table is
            // serialized, not an error response.
            var instances = context.MultiUserSessionInstances.Where(si => si.Id == instanceId);
            // Each log entry is kept when its SessionInstanceId equals the id of a matched
            // instance row.
            var entries = from si in instances
                        from al in context.MultiUserSessionEventLogs
                        where al.SessionInstanceId == si.Id

                        orderby al.DateTime ascending
                        select al;

            foreach (var entry in entries)
            {
                DataRow row = logDataTable.Rows.Add();

                row["DateTime"] = entry.DateTime;
                row["Category"] = entry.Category;
                row["Name"] = entry.Name;
                row["SuppliedData"] = entry.SuppliedData;
                row["SessionInstanceId"] = entry.SessionInstanceId;
                row.AcceptChanges();
            }
        }

        // Same renaming and format choice as the all-sessions action, so both endpoints share one
        // output shape apart from the columns.
        logDataTable.TableName = "ArrayOfSessionEvent";

        if (mimeType.Contains("application/json"))
        {
            response = WebApiHelper.DataTableToJsonResponse(logDataTable, false, 0, true);
        }
        else
        {
            response = WebApiHelper.DataTableToXmlResponse(logDataTable, @"SessionEvent", true, false, 0);
        }

        return response;
    }

}
