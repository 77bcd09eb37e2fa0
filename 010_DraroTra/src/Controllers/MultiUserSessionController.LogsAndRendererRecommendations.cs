/*
 * Web API actions that read, store and delete event logs for multi-user sessions, and read and
 * update renderer recommendations for them. Reads build or fetch a DataTable and serialize it as
 * JSON or XML, chosen by the Accept header. Writes accept form-urlencoded or JSON bodies
 * (recommendation updates also accept multipart), flatten them into a NameValueCollection and pick
 * fields by key. Log writes resolve the target instance through Global.MultiUserSessionManager
 * before saving. The database is used through an ApplicationDbContext opened in a using block, and
 * successful writes and failed log posts add a usage log entry with the caller's user id.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
  public partial class MultiUserSessionController: ApiController
  {
    // GET: /MultiUserSession/Logs/{SessionName}
    [HttpGet]
    [Route("Logs/{SessionName}")]
    [Route("~/MultiUserSession/Logs/{SessionName}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage GetActivityLogForSession2(string SessionName, HttpRequestMessage request)
    {
      // Stays null until one of the two serialization branches at the end assigns it.
      HttpResponseMessage response = null;

      string format = "application/xml";
      if (request.Headers.Accept != null)
      {
        if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
        {
          format = "application/json";
        }
      }

      // Create a data table to return
      System.Data.DataTable dtResult = new System.Data.DataTable("Logs");
      // The loop below fills these columns by name, so renaming a column here needs the same
      // change there.
      dtResult.Columns.Add("SessionInstanceId", typeof(string));
      dtResult.Columns.Add("DateTime", typeof(DateTime));
      dtResult.Columns.Add("Category", typeof(string));
      dtResult.Columns.Add("Name", typeof(string));
      dtResult.Columns.Add("SuppliedData", typeof(string));

      using (var context = new ApplicationDbContext())
      {
        // The query is deferred. A session name can match several instances, and the logs of all
        // of them are merged into one result.
        var sessionInstances = context.MultiUserSessionInstances.Where(si => si.SessionName == SessionName);

        // SelectMany pairs each matching instance with its logs, orders every log by its time
        // across all instances, and keeps only the log. If no instance matches, the table is
        // returned with columns but no rows.
        var results = sessionInstances
         .SelectMany(
                  si => context.MultiUserSessionEventLogs.Where(al => al.SessionInstanceId == si.Id),
                  (si, al) => new { si = si, al = al }
         )
         .OrderBy(h => h.al.DateTime)
         .Select(r => new { al = r.al });

        // Enumerating runs the query, so this loop must stay inside the using block, before the
        // context is disposed.
        foreach (var data in results)
        {
          // Rows.Add() with no arguments creates an empty row that is already attached to the
          // table, and the fields are then filled in place.
          DataRow dr = dtResult.Rows.Add();
          dr["DateTime"] = data.al.DateTime;
          dr["Category"] = data.al.Category;
          dr["Name"] = data.al.Name;
          dr["SuppliedData"] = data.al.SuppliedData;
          dr["SessionInstanceId"] = data.al.SessionInstanceId;
          // Marks the row Unchanged, so the table carries no pending Added state into
          // serialization.
          dr.AcceptChanges();
        }
      }

      // Change name of top level element
      dtResult.TableName = "ArrayOfSessionEvent";

      // format holds one of two exact strings, so Contains acts here as an equality test.
      if (format.Contains("application/json"))
      {
        // Return in JSON format
        response = WebApiHelper.DataTableToJsonResponse(dtResult);
      }
      else
      {
        // Return in XML format
        response = WebApiHelper.DataTableToXmlResponse(dtResult, "SessionEvent", true);
      }

      return response;
    }

    // POST: /MultiUserSession/{instanceId}/Logs
    [HttpPost]
    [Route("{instanceId}/Logs")]
    [Route("~/MultiUserSession/{instanceId}/Logs")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage StoreActivityForSession1(string instanceId, HttpRequestMessage request)
    {
      // A missing header or media type becomes "", which matches neither parser branch below.
      var contentType = request.Content.Headers.ContentType;
      var contentTypeString = (contentType == null) || (contentType.MediaType == null) ? "" : contentType.MediaType;

      NameValueCollection formData = null;
      // Form-urlencoded is checked before JSON, and any other content type leaves formData null.
      if (request.Content.IsFormData())
      {
        formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
      }
      else if (contentTypeString == "application/json")
      {
        formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
      }

      // Get the data
      string eventCategory = WebApiHelper.GetValuesFromNvc(formData, "Category").FirstOrDefault();
      // Only the first value of each key is used. Data is optional and may end up null.
      string eventName = WebApiHelper.GetValuesFromNvc(formData, "Name").FirstOrDefault();
      string suppliedData = WebApiHelper.GetValuesFromNvc(formData, "Data").FirstOrDefault();

      // Check that we have enough information to proceed
      bool isComplete = true;
      // Category and Name are required, and whitespace-only values count as missing. Data is not
      // checked.
      if (string.IsNullOrWhiteSpace(eventCategory) || string.IsNullOrWhiteSpace(eventName))
      {
        isComplete = false;
      }

      if (!isComplete)
      {
        // The failure is written to the usage log before the 400 response is returned with a
        // plain-text reason.
        HttpResponseMessage responseFail = new HttpResponseMessage(HttpStatusCode.BadRequest);
        string message = string.Format("Missing form data");
        UsageLogHelper.AddUsageLogEntry("MultiUserSessionInstanceLog", "Fail", true, 1, User.Identity.GetUserId(), message);
        responseFail.Content = new StringContent(message, Encoding.UTF8);
        return responseFail;
      }

      string sessionName = null;

      // The instance is looked up by id through the session manager, not the database. An unknown
      // id returns 404 without a usage log entry.
      var session = Global.MultiUserSessionManager.GetSessionInstance(instanceId);
      if (session == null)
        return new HttpResponseMessage(HttpStatusCode.NotFound);

      sessionName = session.Name;

      using (var context = new ApplicationDbContext())
      {
        // Each row gets a new GUID key and server-local time from DateTime.Now. IsUserAction is
        // false and UserId is null whoever the caller is. session is non-null at this point, so
        // the null-conditional has no effect.
        MultiUserSessionEventLog log = new MultiUserSessionEventLog
        {
          Id = Guid.NewGuid().ToString(),
          Category = eventCategory,
          Name = eventName,
          SuppliedData = suppliedData,
          DateTime = DateTime.Now,
          SessionInstanceId = session?.InstanceId,
          SessionName = session.Name,
          IsUserAction = false,
          UserId = null
        };
        context.MultiUserSessionEventLogs.Add(log);
        // The row is committed before the OK response is built, so an exception from SaveChanges
        // propagates and no confirmation or usage entry is written.
        context.SaveChanges();
      }

      // Return a confirmation
      HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
      response.Content = new StringContent("Ok", Encoding.UTF8);

      string logMessage = "";
      logMessage = string.Format("Saved event info. SessionName={0}, eventCategory={1}, eventName={2}", sessionName, eventCategory, eventName);

      UsageLogHelper.AddUsageLogEntry("MultiUserSessionInstanceLog", "Added", true, 1, User.Identity.GetUserId(), logMessage);

      return response;
    }

    // POST: /MultiUserSession/Logs/{SessionName}
    [HttpPost]
    [Route("Logs/{SessionName}")]
    [Route("~/MultiUserSession/Logs/{SessionName}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage StoreActivityForSession2(string SessionName, HttpRequestMessage request)
    {
      // Body parsing and validation match StoreActivityForSession1. This action differs only in
      // resolving the instance by session name instead of instance id.
      var contentType = request.Content.Headers.ContentType;
      var contentTypeString = (contentType == null) || (contentType.MediaType == null) ? "" : contentType.MediaType;

      NameValueCollection formData = null;
      if (request.Content.IsFormData())
      {
        formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
      }
      else if (contentTypeString == "application/json")
      {
        formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
      }

      // Get the data
      string eventCategory = WebApiHelper.GetValuesFromNvc(formData, "Category").FirstOrDefault();
      string eventName = WebApiHelper.GetValuesFromNvc(formData, "Name").FirstOrDefault();
      string suppliedData = WebApiHelper.GetValuesFromNvc(formData, "Data").FirstOrDefault();

      // Check that we have enough information to proceed
      bool isComplete = true;
      if (string.IsNullOrWhiteSpace(eventCategory) || string.IsNullOrWhiteSpace(eventName))
      {
        isComplete = false;
      }

      if (!isComplete)
      {
        HttpResponseMessage responseFail = new HttpResponseMessage(HttpStatusCode.BadRequest);
        string message = string.Format("Missing form data");
        UsageLogHelper.AddUsageLogEntry("MultiUserSessionInstanceLog", "Fail", true, 1, User.Identity.GetUserId(), message);
        responseFail.Content = new StringContent(message, Encoding.UTF8);
        return responseFail;
      }

      // Get the session instance to write the event log into
      var instance = Global.MultiUserSessionManager.GetSession(SessionName);
      // An unknown session name returns 404 and writes nothing.
      if (instance == null)
        return new HttpResponseMessage(HttpStatusCode.NotFound);

      using (var context = new ApplicationDbContext())
      {
        // SessionName is stored exactly as given in the route, while SessionInstanceId comes from
        // the instance the manager resolved.
        MultiUserSessionEventLog log = new MultiUserSessionEventLog
        {
          Id = Guid.NewGuid().ToString(),
          Category = eventCategory,
          Name = eventName,
          SuppliedData = suppliedData,
          DateTime = DateTime.Now,
          SessionInstanceId = instance?.InstanceId,
          SessionName = SessionName,
          IsUserAction = false,
          UserId = null
        };
        context.MultiUserSessionEventLogs.Add(log);
        context.SaveChanges();
      }

      // Return a confirmation
      HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
      response.Content = new StringContent("Ok", Encoding.UTF8);

      string logMessage = "";
      logMessage = string.Format("Saved event info. SessionName={0}, eventCategory={1}, eventName={2}", SessionName, eventCategory, eventName);

      UsageLogHelper.AddUsageLogEntry("MultiUserSessionInstanceLog", "Added", true, 1, User.Identity.GetUserId(), logMessage);

      return response;
    }

    // DELETE: /MultiUserSession/Logs
    [HttpDelete]
    [Route("Logs")]
    [Route("~/MultiUserSession/Logs")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage DeleteLogForSession(HttpRequestMessage request)
    {
      // Only allow users in role 'Admin'
      var roleResponse = WebApiHelper.RedirectUnlessInRole(User, "Admin");
      // Non-Admin callers get the helper's response before the body is read or anything is
      // deleted.
      if (roleResponse != null) { return roleResponse; }

      var contentType = request.Content.Headers.ContentType;
      var contentTypeString = (contentType == null) || (contentType.MediaType == null) ? "" : contentType.MediaType;

      NameValueCollection formData = null;
      if (request.Content.IsFormData())
      {
        formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
      }
      else if (contentTypeString == "application/json")
      {
        formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
      }

      // Get the data
      var ids = WebApiHelper.GetValuesFromNvc(formData, "Id");

      var userId = User.Identity.GetUserId();

      int logsDeletedCount = 0;
      using (var context = new ApplicationDbContext())
      {
        // Each Id is looked up on its own, and ids with no row are skipped. For example,
        // ["a","a","x"] with only "a" stored removes "a" once, finds nothing for the second "a"
        // because it was already saved as deleted, and skips "x", giving a count of 1.
        foreach (string id in ids)
        {
          var dbLog = context.MultiUserSessionEventLogs
            .Where(a => a.Id == id)
            .FirstOrDefault();
          if (dbLog != null)
          {
            context.MultiUserSessionEventLogs.Remove(dbLog);
            // Saving after every removal commits each deletion on its own, so a failure partway
            // leaves earlier deletions in place.
            context.SaveChanges();
            ++logsDeletedCount;
          }
        }
      }

      // The count is logged and OK is returned even when no Id matched.
      string message = string.Format("User {0} deleted {1} logs.", User.Identity.GetUserId(), logsDeletedCount);
      UsageLogHelper.AddUsageLogEntry("MultiUserSessionComment", "Delete", true, 1, User.Identity.GetUserId(), message);

      string responseString = "Ok";
      return new HttpResponseMessage(HttpStatusCode.OK)
      {
        Content = new StringContent(responseString, Encoding.UTF8)
      };
    }

    // GET: /MultiUserSession/{instanceId}/RendererRecommendations
    [HttpGet]
    [Route("{instanceId}/RendererRecommendations")]
    [Route("~/MultiUserSession/{instanceId}/RendererRecommendations")]

    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]

    public HttpResponseMessage GetRendererRecommendations1(string instanceId, HttpRequestMessage request)
    {
      HttpResponseMessage response = null;

      // Redirect anonymous clients
      response = WebApiHelper.RedirectAnonymousUsers(User);
      // Anonymous callers get the helper's response, and no query is run.
      if (response != null) { return response; }

      // Get the format requested
      string format = "application/xml";
      // Uses the same Accept rule as the log read, with XML unless application/json is listed
      // exactly.
      if (request.Headers.Accept != null)
      {
        if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
        {
          format = "application/json";
        }
      }

      // Get recommendations
      DataTable recommendationsTable = null;

      using (var context = new ApplicationDbContext())
      {
        // Selects by instance id, with the session name argument null.
        recommendationsTable = DraroTra.Logic.RendererRecommendationHelper.GetMultiUserSessionRendererRecommendationsDataTable(context, null, instanceId, true);
      }

      // The Id column is dropped from the output. DataColumnCollection.Remove throws
      // ArgumentException if the returned table has no column with that name.
      recommendationsTable.Columns.Remove("Id");
      recommendationsTable.TableName = "ArrayOfRendererRecommendation";

      if (format.Contains("application/json"))
      {
        // Return in JSON format
        response = WebApiHelper.DataTableToJsonResponse(recommendationsTable);
      }
      else
      {
        // Return in XML format
        response = WebApiHelper.DataTableToXmlResponse(recommendationsTable, "RendererRecommendation", true);
      }

      return response;
    }

    // GET: /MultiUserSession/RendererRecommendations/{sessionName}
    [HttpGet]
    [Route("RendererRecommendations/{sessionName}")]
    [Route("~/MultiUserSession/RendererRecommendations/{sessionName}")]

    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage GetRendererRecommendations2(string sessionName, HttpRequestMessage request)
    {
      HttpResponseMessage response = null;

      // Redirect anonymous clients
      response = WebApiHelper.RedirectAnonymousUsers(User);
      // Anonymous callers get the helper's response, and no query is run.
      if (response != null) { return response; }

      // Get the format requested
      string format = "application/xml";
      if (request.Headers.Accept != null)
      {
        if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
        {
          format = "application/json";
        }

      }

      // Get recommendations
      DataTable recommendationsTable = null;

      using (var context = new ApplicationDbContext())
      {
        // Mirrors GetRendererRecommendations1, but selects by session name with the instance id
        // argument null.
        recommendationsTable = DraroTra.Logic.RendererRecommendationHelper.GetMultiUserSessionRendererRecommendationsDataTable(context, sessionName, null, true);
      }

      recommendationsTable.Columns.Remove("Id");
      recommendationsTable.TableName = "ArrayOfRendererRecommendation";

      if (format.Contains("application/json"))
      {
        // Return in JSON format
        response = WebApiHelper.DataTableToJsonResponse(recommendationsTable);
      }
      else
      {
        // Return in XML format
        response = WebApiHelper.DataTableToXmlResponse(recommendationsTable, "RendererRecommendation", true);
      }

      return response;
    }

    // POST: /MultiUserSession/{instanceId}/RendererRecommendations
    [HttpPost]
    [Route("{instanceId}/RendererRecommendations")]
    [Route("~/MultiUserSession/{instanceId}/RendererRecommendations")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage UpdateRendererRecommendations1(string instanceId, HttpRequestMessage request)
    {
      // Only allow users in role 'Admin'
      var response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
      // Non-Admin callers get the helper's response before the content is checked.
      if (response != null) { return response; }

      // Redirect if content is null
      response = WebApiHelper.RedirectNullContent(request);
      // A request without content is answered here, before its headers are read below.
      if (response != null) { return response; }

      var contentType = request.Content.Headers.ContentType;
      var contentTypeString = (contentType == null) || (contentType.MediaType == null) ? "" : contentType.MediaType;

      // Check the content type, and convert to simple form data
      NameValueCollection formData = null;
      // Form-urlencoded is tried first, then multipart, then JSON, and any other type leaves
      // formData null.
      if (request.Content.IsFormData())
      {
        formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);

      }
      else if (request.Content.IsMimeMultipartContent())
      {
        formData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
      }
      else if (contentTypeString == "application/json")
      {
        formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
      }

      // Get the flag indicating that existing recommendations should be removed before adding the new 
      // recommendations.
      bool removeExisting = false;
      // A missing or unparsable value leaves removeExisting false. bool.TryParse ignores case, so
      // "TRUE" gives true and "yes" gives false.
      bool.TryParse(WebApiHelper.GetValuesFromNvc(formData, "RemoveExisting").FirstOrDefault(), out removeExisting);

      // Parse and validate the recommendations from the HTML form data nvc
      var recommendations = DraroTra.Logic.RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(formData);

      // Update recommendation data in multiUserSession
      using (var context = new ApplicationDbContext())
      {
        // The parsed list and the flag go to the helper together with the route instance id.
        DraroTra.Logic.RendererRecommendationHelper.UpdateMultiUserSessionRendererRecommendations(context, instanceId, recommendations, removeExisting);
      }

      // Logs how many recommendations were parsed from the request, at level 2, together with the
      // flag.
      UsageLogHelper.AddUsageLogEntry("RendererRecommendations", "UpdateForSession", true, 2, User.Identity.GetUserId(), string.Format("Saved {0} entries (remove existing = {1})", recommendations.Count, removeExisting));

      // OK with a fixed message is returned once the helper call finishes without throwing.
      response = new HttpResponseMessage(HttpStatusCode.OK);
      response.Content = new StringContent("RendererRecommendations update successful", Encoding.UTF8);

      return response;
    }

  }

}
