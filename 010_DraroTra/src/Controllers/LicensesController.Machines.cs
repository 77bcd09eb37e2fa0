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
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Authentication;
using DraroTra.EFModels.Licensing;
using DraroTra.Logic;


namespace DraroTra.Controllers {
  /// <summary>
  /// LicensesController
  /// An API end point for manipulating flexlm licenses data.
  /// </summary>
  public partial class LicensesController : ApiController {

    /// <summary>
    /// Get the contents of the Machines EF DB table.
    /// </summary>
    /// <returns>(XML/Excel/CSV/JSON)</returns>
    [HttpGet, Route("Machines/{dataType='json'?}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage GetMachines(string dataType, HttpRequestMessage request) {
      HttpResponseMessage response = null;
      // Never set to true in this method, so JSON output is never sent as an attachment.
      bool forceDownload = false;

      // The guards run in this order: role, request content, startup, licensing mode. An
      // unauthorized caller is therefore rejected before it can learn anything about the server
      // state.
      response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
      if (response != null) {
        // This HTTP Request has been deemed unauthorized.
        return response;
      }
      if ((response = WebApiHelper.RedirectNullContent(request)) != null) {
        // Badly formatted / incomplete request
        return response;
      }
      // The 503 lets clients retry once the FlexLM load step has finished, instead of reading
      // partial data.
      if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses)) {
        // Our Flex license manager is still in the process of loading license and borrow data.
        response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable); // 503
        response.Content = new StringContent("Server is starting");
        return response;
      }
      if (!Global.FlexLicManager.DeviceBasedLicensing) {
        // This method is currently only supported for device-based-licenses.
        response = new HttpResponseMessage(HttpStatusCode.NotImplemented); // 501
        response.Content = new StringContent("Device based licensing is not implemented.");
        return response;
      }

      // XML is the default unless the Accept header lists application/json. A recognised
      // {dataType} segment below overrides both choices, while an unrecognised one leaves the
      // header-based choice in place.
      string returnDataType = "application/xml";
      if (request.Headers.Accept != null) {
        if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) returnDataType = "application/json";
      }

      // Check for a specified data type to return.
      if (dataType != null) {
        // When the route segment is omitted it defaults to 'json', so without an explicit segment
        // the Accept header has no effect.
        switch (dataType.ToLower()) {
          case "xlsx": returnDataType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"; break;
          case "csv": returnDataType = "text/csv"; break;
          case "json": returnDataType = "application/json"; break;
          case "xml": returnDataType = "application/xml"; break;
          default: break;
        }
      }

      // Optional Query Parameters
      List<string> selectedColumns = null;
      string columns = request.GetQueryNameValuePairs().Where(a => a.Key.ToLower() == "columns").Select(a => a.Value).FirstOrDefault();
      // "Type, ,Description" becomes [Type, Description]. Blank entries are removed after
      // trimming. Column matching is done by DataTable.Contains, not by this list.
      if (!String.IsNullOrWhiteSpace(columns)) selectedColumns = columns.Split(',').Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToList();

      DataTable dt = new DataTable();
      dt.Columns.Add("MachineId", typeof(string));
      dt.Columns.Add("Type", typeof(string));
      dt.Columns.Add("Description", typeof(string));
      dt.Columns.Add("CustomerId", typeof(string));
      dt.Columns.Add("ContactName", typeof(string));
      dt.Columns.Add("CompanyName", typeof(string));
      dt.Columns.Add("EmailAddress", typeof(string));

      // Every machine is kept, even when its CustomerId matches no customer: DefaultIfEmpty makes
      // this a left outer join. For such rows customer is null, so the four customer columns are
      // set from null through the ?. operators.
      using (ApplicationDbContext context = new ApplicationDbContext()) {
        // Joined query to combine Machines with Customers
        var q = from m in context.Machines
                join c in context.Customers on m.CustomerId equals c.Id into customerGroup
                from customer in customerGroup.DefaultIfEmpty()
                select new { m, c = customer };

        foreach(var item in q) {
          DataRow drow = dt.Rows.Add();
          drow["MachineId"] = item.m.Id;
          // Null fields are left unset so the cell stays DBNull, which is also what the default
          // would be.
          if (item.m.Type != null) drow["Type"] = item.m.Type;
          if (item.m.Description != null) drow["Description"] = item.m.Description;
          drow["CustomerId"] = item.c?.Id;
          drow["ContactName"] = item.c?.ContactName;
          drow["CompanyName"] = item.c?.CompanyName;
          drow["EmailAddress"] = item.c?.EmailAddress;
          // Rows are marked unchanged, so the table holds no pending Added state when it is
          // serialized.
          drow.AcceptChanges();
        }
      } // using

      // Filter the columns if requested
      if (selectedColumns != null && selectedColumns.Count > 0) {
        // Requested names that do not match a column are dropped quietly. For example,
        // "columns=Type,Foo" keeps only Type. If none of the names match, the full table is
        // returned rather than an empty one.
        string[] selectedColumnArray = selectedColumns.Where(c => dt.Columns.Contains(c)).ToArray();
        if (selectedColumnArray.Length > 0) {
          string dtTableName = dt.TableName;
          // ToTable gives back a new table with an empty name. The old name is carried over so
          // that the serializers produce the same output as for the unfiltered table.
          dt = dt.DefaultView.ToTable(false, selectedColumnArray);
          dt.TableName = dtTableName;
        }
      }

      // Convert the DataTable to the Requested File Type
      switch (returnDataType) {
        case "application/json":
          response = WebApiHelper.DataTableToJsonResponse(dt, forceDownload, 0, true);
          break;
        case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
          response = WebApiHelper.DataTableToMsExcelResponse(dt);
          break;
        case "text/csv":
          response = WebApiHelper.DataTableToCsvResponse(dt);
          break;
        default:
          response = WebApiHelper.DataTableToXmlResponse(dt, "Machine", true, false);
          break;
      }
      return response;
    } // GetMachines


    /// <summary>
    /// Get a Machine.
    /// Admin only method.
    /// </summary>
    /// <returns>(JSON)</returns>
    [HttpGet, Route("Machine/{id}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage GetMachine(string id, HttpRequestMessage request) {
      HttpResponseMessage response = null;

      response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
      if (response != null) {
        // This HTTP Request has been deemed unauthorized.
        return response;
      }
      if ((response = WebApiHelper.RedirectNullContent(request)) != null) {
        // Badly formatted / incomplete request
        return response;
      }
      if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses)) {
        // Our Flex license manager is still in the process of loading license and borrow data.
        response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable); // 503
        response.Content = new StringContent("Server is starting");
        return response;
      }
      if (!Global.FlexLicManager.DeviceBasedLicensing) {
        // This method is currently only supported for device-based-licenses.
        response = new HttpResponseMessage(HttpStatusCode.NotImplemented); // 501
        response.Content = new StringContent("Device based licensing is not implemented.");
        return response;
      }

      // JSON is always the result here. The Accept check cannot change it, and the response below
      // is built as JSON directly.
      string returnDataType = "application/json";
      if (request.Headers.Accept != null) {
        if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any()) returnDataType = "application/json";
      }

      DataTable dt = new DataTable();
      dt.Columns.Add("MachineId", typeof(string));
      dt.Columns.Add("Type", typeof(string));
      dt.Columns.Add("Description", typeof(string));
      dt.Columns.Add("CustomerId", typeof(string));
      dt.Columns.Add("ContactName", typeof(string));
      dt.Columns.Add("CompanyName", typeof(string));
      dt.Columns.Add("EmailAddress", typeof(string));

      string serializedJson;
      using (ApplicationDbContext context = new ApplicationDbContext()) {
        // Joined query to combine Machines with Customers
        var q = from m in context.Machines.Where(m => m.Id == id)
                join c in context.Customers on m.CustomerId equals c.Id into customerGroup
                from customer in customerGroup.DefaultIfEmpty()
                select new { m, c = customer };

        foreach (var item in q) {
          DataRow drow = dt.Rows.Add();
          drow["MachineId"] = item.m.Id;
          if (item.m.Type != null) drow["Type"] = item.m.Type;
          if (item.m.Description != null) drow["Description"] = item.m.Description;
          drow["CustomerId"] = item.c?.Id;
          drow["ContactName"] = item.c?.ContactName;
          drow["CompanyName"] = item.c?.CompanyName;
          drow["EmailAddress"] = item.c?.EmailAddress;
          drow.AcceptChanges();
        }
      } // using
      // Serialization happens after the context is disposed. This works because the rows were
      // already copied out in full inside the using block.
      serializedJson = JsonHelper.SerializeDataTableAsJsonString(dt, false, true, false, true);

      response = new HttpResponseMessage(HttpStatusCode.OK); // 200
      response.Content = new StringContent(serializedJson, UTF8Encoding.UTF8, "application/json");
      return response;
    } // GetMachine


    /// <summary>
    /// Modify a Machine.
    /// Admin only method.
    /// </summary>
    /// <returns>(JSON)</returns>
    [HttpPost, Route("EditMachine/{id}")]
    [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
    public HttpResponseMessage EditMachine(string id, HttpRequestMessage request) {
      HttpResponseMessage response = null;

      response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
      if (response != null) {
        // This HTTP Request has been deemed unauthorized.
        return response;
      }
      if ((response = WebApiHelper.RedirectNullContent(request)) != null) {
        // Badly formatted / incomplete request
        return response;
      }
      if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses)) {
        // Our Flex license manager is still in the process of loading license and borrow data.
        response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable); // 503
        response.Content = new StringContent("Server is starting");
        return response;
      }
      if (!Global.FlexLicManager.DeviceBasedLicensing) {
        // This method is currently only supported for device-based-licenses.
        response = new HttpResponseMessage(HttpStatusCode.NotImplemented); // 501
        response.Content = new StringContent("Device based licensing is not implemented.");
        return response;
      }

      // An absent Content-Type gives "" rather than null, so the JSON comparison below is still
      // safe to make.
      string returnDataType = request.Content.Headers.ContentType?.MediaType ?? "";
      NameValueCollection nvc = null;
      // Form data takes precedence over the media type. For any other body type nvc stays null, so
      // every lookup below has to cope with a null collection.
      if (request.Content.IsFormData()) nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
      else if (returnDataType == "application/json") nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

      string machineType = WebApiHelper.GetValuesFromNvc(nvc, "MachineType").FirstOrDefault();
      string description = WebApiHelper.GetValuesFromNvc(nvc, "Description").FirstOrDefault();
      string customerId = WebApiHelper.GetValuesFromNvc(nvc, "CustomerId").FirstOrDefault();

      // Only CustomerId is required. An empty or whitespace value is answered with 400 before the
      // database is opened.
      if (!String.IsNullOrWhiteSpace(customerId)) {
        using (ApplicationDbContext context = new ApplicationDbContext()) {
          if (context.Customers.Any(c => c.Id == customerId)) {
            // The customer is checked first and the machine second, and nothing is saved unless
            // both exist. The reply below is 404 when either one is missing, so a caller can
            // tell that nothing was changed.
            Machine machine = context.Machines.Where(m => m.Id == id).FirstOrDefault();
            if (machine != null) {
              // All three fields are overwritten with whatever was posted. A MachineType or
              // Description that is left out of the request comes through as null and clears the
              // stored value.
              machine.Type = machineType;
              machine.Description = description;
              machine.CustomerId = customerId;
              context.SaveChanges();
              response = new HttpResponseMessage(HttpStatusCode.OK); // 200
            }
          }
        } // using
        if (response == null) response = new HttpResponseMessage(HttpStatusCode.NotFound); // 404
        response.Content = new StringContent(response.IsSuccessStatusCode ? "ok" : "Not found", UTF8Encoding.UTF8);
      } else {
        response = new HttpResponseMessage(HttpStatusCode.BadRequest); // 400
        response.Content = new StringContent("Invalid input");
      }

      return response;
    } // EditMachine

  }


}
