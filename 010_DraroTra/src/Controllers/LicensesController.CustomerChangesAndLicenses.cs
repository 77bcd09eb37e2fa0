/*
 * Exposes four licensing endpoints: create customers, delete customers, list licensable features,
 * and read one device licence. Each action first checks the "LicenceCutter" role and then rejects
 * a request with no content, returning the helper's response as soon as either check produces one.
 * The two customer actions read a form-data or JSON body into a NameValueCollection, change the
 * Customers set through a per-request ApplicationDbContext, and then write a usage-log entry. The
 * two read actions fill a DataTable and serialise it; the feature list picks its format from the
 * Accept header and the route, while the licence lookup answers with JSON only.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http;
using System.Web.Http.Cors;

using Microsoft.AspNet.Identity;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

using DraroTra.EFContext.Application;
using DraroTra.EFModels.Application;
using DraroTra.EFModels.Licensing;
using DraroTra.Logic;


namespace DraroTra.Controllers
{
	public partial class LicensesController : ApiController
	{
		/// <summary>
		/// Adds one customer; ContactName, CompanyName and EmailAddress must all be non-blank,
		/// otherwise the request gets 400 "Invalid input".
		/// </summary>
		[HttpPost]
		[Route("NewCustomer")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage NewCustomer(HttpRequestMessage request)
		{
			HttpResponseMessage clientResp = null;

			clientResp = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
			if (clientResp != null)
			{
				return clientResp;
			}

			// Ensure there is some content.
			clientResp = WebApiHelper.RedirectNullContent(request);
			if (clientResp != null)
			{
				return clientResp;
			}

			// Parse the new customer's details.
			string contentMediaType = request.Content.Headers.ContentType?.MediaType ?? "";
			// Stays null when the body is neither form data nor exactly "application/json", for
			// example "application/json; charset=utf-8" parsed to its media type still matches,
			// but "text/plain" does not.
			NameValueCollection data = null;
			if (request.Content.IsFormData())
			{
				// ASP.NET will handle the parsing of form-data into NVC for us.
				data = WebApiHelper.ParseHttpContentAsFormData(request.Content);
			}
			else if (contentMediaType == "application/json")
			{
				data = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
			}
			// Only the first value under each key is used, and FirstOrDefault yields null when the
			// key has no values.
			string contactName = WebApiHelper.GetValuesFromNvc(data, "ContactName").FirstOrDefault();
			string companyName = WebApiHelper.GetValuesFromNvc(data, "CompanyName").FirstOrDefault();
			string emailAddress = WebApiHelper.GetValuesFromNvc(data, "EmailAddress").FirstOrDefault();
			emailAddress = emailAddress?.ToLower();

			if (!string.IsNullOrWhiteSpace(contactName) && !string.IsNullOrWhiteSpace(companyName) && !string.IsNullOrWhiteSpace(emailAddress))
			{
				using (ApplicationDbContext dbContext = new ApplicationDbContext())
				{
					// Create the new customer.
					Customer newCustomer = LicensingHelper.CreateNewCustomer(contactName, companyName, emailAddress);
					//... save to database.
					dbContext.Customers.Add(newCustomer);
					// Saving before the details string is built means the log shows the Id the
					// entity holds after the save, and a failing save throws before anything is
					// logged.
					dbContext.SaveChanges();

					// Write to usage log.
					string details = string.Format("Id={0}, Contactname={1}, companyName={2}, email={3}",
						newCustomer.Id,
						newCustomer.ContactName,
						companyName,
						newCustomer.EmailAddress
					);

					UsageLogHelper.AddUsageLogEntry("LicenseCustomer", "New", true, 1, User.Identity.GetUserId(), details);
				}

				// Return the response.
				clientResp = new HttpResponseMessage(HttpStatusCode.OK);
				clientResp.Content = new StringContent("Customer added was successfully", System.Text.Encoding.UTF8);
			}
			else
			{
				clientResp = new HttpResponseMessage(HttpStatusCode.BadRequest);
				clientResp.Content = new StringContent("Invalid input");
			}
			return clientResp;
		}

		/// <summary>
		/// Removes customers listed under one or more CustomerId values, reachable by POST or
		/// DELETE.
		/// </summary>
		[HttpPost]
		[HttpDelete]
		[Route("DeleteCustomer")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage DeleteCustomer(HttpRequestMessage request)
		{
			HttpResponseMessage clientResp = null;

			clientResp = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
			if (clientResp != null)
			{
				return clientResp;
			}

			// Ensure there is some content.
			clientResp = WebApiHelper.RedirectNullContent(request);
			if (clientResp != null)
			{
				return clientResp;
			}

			// Parse the customer ids.
			string contentMediaType = request.Content.Headers.ContentType?.MediaType ?? "";
			NameValueCollection data = null;
			if (request.Content.IsFormData())
			{
				// ASP.NET will handle the parsing of form-data into NVC for us.
				data = WebApiHelper.ParseHttpContentAsFormData(request.Content);
			}
			else if (contentMediaType == "application/json")
			{
				data = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
			}
			// Every value under the CustomerId key is taken, so several ids can be deleted in one
			// request.
			string[] customerIds = WebApiHelper.GetValuesFromNvc(data, "CustomerId");

			// An empty id list is treated as invalid input and nothing is touched.
			if (customerIds.Count() > 0)
			{
				using (ApplicationDbContext dbContext = new ApplicationDbContext())
				{
					// Get the customer entities.
					List<Customer> customers = new List<Customer>();
					// Each id is looked up with its own query; ids with no match are skipped, so a
					// request naming only unknown ids still ends in 200 with "Deleted 0 customers"
					// logged.
					foreach (string id in customerIds)
					{
						Customer customer = dbContext.Customers.Where(c => c.Id == id).FirstOrDefault();
						if (customer != null)
						{
							customers.Add(customer);
						}
					}

					// Remove from database.
					dbContext.Customers.RemoveRange(customers);
					dbContext.SaveChanges();

					// Write to usage log.
					string details = string.Format("Deleted {0} customers", customers.Count);

					// The count logged is the number of customers actually found and removed, not
					// the number of ids sent.
					UsageLogHelper.AddUsageLogEntry("LicenseCustomer", "Delete", true, 1, User.Identity.GetUserId(), details);
				}

				// Return the response.
				clientResp = new HttpResponseMessage(HttpStatusCode.OK);
				clientResp.Content = new StringContent("Customer deletion successful", System.Text.Encoding.UTF8);
			}
			else
			{
				clientResp = new HttpResponseMessage(HttpStatusCode.BadRequest);
				clientResp.Content = new StringContent("Invalid input");
			}
			return clientResp;
		}

		/// <summary>
		/// Lists licensable features as XML, JSON, CSV or XLSX, with optional column selection via
		/// a "columns" query parameter.
		/// </summary>
		[HttpGet]
		[Route("LicensableFeatures/{dataType='json'?}")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage GetLicensableFeatures(string dataType, HttpRequestMessage request)
		{
			HttpResponseMessage clientResp = null;

			clientResp = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
			if (clientResp != null)
			{
				return clientResp;
			}

			// Ensure there is some content.
			clientResp = WebApiHelper.RedirectNullContent(request);
			if (clientResp != null)
			{
				return clientResp;
			}

			// Default to sending back XML data if the request includes no format specifics. 
			string contentType = "application/xml";

			// The Accept header can only switch the default from XML to JSON; the route segment
			// below has the final say.
			if (request.Headers.Accept != null)
			{
				if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
				{
					contentType = "application/json";
				}
			}

			// The route segment is matched case-insensitively, so "CSV" selects text/csv; an
			// unrecognised value leaves the type chosen from the Accept header.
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
				}
			}

			// Determine required columns.
			List<string> selectedCols = null;
			// The "columns" key is matched case-insensitively and only its first occurrence is
			// read; "Name, Description,,Foo" becomes ["Name", "Description", "Foo"] after trimming
			// and dropping empty entries.
			string colsParam = request.GetQueryNameValuePairs().Where(a => a.Key.ToLower() == "columns").Select(a => a.Value).FirstOrDefault();
			if (!string.IsNullOrWhiteSpace(colsParam))
			{
				selectedCols = colsParam.Split(new char[] { ',' }).Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToList();
			}

			// Load the requested data.
			DataTable dt = new DataTable();
			dt.Columns.Add("FeatureId", typeof(string));
			dt.Columns.Add("Name", typeof(string));
			dt.Columns.Add("Description", typeof(string));

			// May need database access for this.
			using (ApplicationDbContext dbContext = new ApplicationDbContext())
			{
				// Iterate all data rows.
				foreach (var row in Global.FlexLicManager.CmlLicenseFeatures.Where(a => a.PerLicenseFlexLmFeature == null || a.Limit > 0).ToArray())
				{
					// Only features with no per-licence FlexLM feature, or with a Limit above
					// zero, reach this point.
					DataRow dr = dt.Rows.Add();
					dr["FeatureId"] = row.Id;
					dr["Name"] = row.Name;
					dr["Description"] = row.Description;
					dr.AcceptChanges();
				}
			}

			// Filter the datatable based on user request.
			if (selectedCols != null && selectedCols.Count > 0)
			{
				// DataColumnCollection.Contains ignores case, so unknown names like "Foo" are
				// dropped here; if none remain, the full three-column table is sent.
				string[] extantCols = selectedCols.Where(c =>
					dt.Columns.Contains(c)).ToArray();

				if (extantCols.Length > 0)
				{
					// The projected table is a new object, so the original table name is carried
					// over to it; distinct=false keeps every row.
					string tbleName = dt.TableName;
					dt = dt.DefaultView.ToTable(false, extantCols);
					dt.TableName = tbleName;
				}
			}

			// Pack result into http message.
			switch (contentType)
			{
				case "application/json":
					clientResp = WebApiHelper.DataTableToJsonResponse(dt);
					break;
				case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
					clientResp = WebApiHelper.DataTableToMsExcelResponse(dt);
					break;
				case "text/csv":
					clientResp = WebApiHelper.DataTableToCsvResponse(dt);
					break;
				case "application/xml":
				// Any content type not matched above falls back to XML, with each row written
				// under the element name "LicensableFeature".
				default:
					clientResp = WebApiHelper.DataTableToXmlResponse(dt, "LicensableFeature");
					break;
			}
			return clientResp;
		}

		/// <summary>
		/// Returns one customer machine licence by id, together with a comma-separated list of the
		/// feature ids it grants.
		/// </summary>
		[HttpGet]
		[Route("License/{id}")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage GetLicense(string id, HttpRequestMessage request)
		{
			HttpResponseMessage clientResp = null;

			clientResp = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
			if (clientResp != null)
			{
				return clientResp;
			}

			// Ensure there is some content.
			clientResp = WebApiHelper.RedirectNullContent(request);
			if (clientResp != null)
			{
				return clientResp;
			}

			// Check server is up and running.
			if (!Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses))
			{
				// Until the startup step that checks FlexLM licences has completed, callers get
				// 503 and should retry later.
				clientResp = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
				clientResp.Content = new StringContent("Server is starting");
				return clientResp;
			}

			// Check feature is operational.
			if (!Global.FlexLicManager.DeviceBasedLicensing)
			{
				// When device-based licensing is off, the endpoint answers 501 instead of querying
				// the database.
				clientResp = new HttpResponseMessage(HttpStatusCode.NotImplemented);
				clientResp.Content = new StringContent("Device based licensing is not implemented.");
				return clientResp;
			}

			// Load the requested data.
			DataTable dt = new DataTable();
			// Create the table structure.
			dt.Columns.Add("LicenseId", typeof(string));
			dt.Columns.Add("CustomerId", typeof(string));
			dt.Columns.Add("MachineId", typeof(string));
			dt.Columns.Add("IssueDate", typeof(DateTime));
			dt.Columns.Add("ExpiryDate", typeof(DateTime));
			dt.Columns.Add("IssuedBy", typeof(string));
			dt.Columns.Add("LicenseFeatures", typeof(string));

			// May need database access for this.
			using (ApplicationDbContext dbContext = new ApplicationDbContext())
			{
				// An unknown id leaves the table without rows, and the response is still 200 with
				// an empty JSON result.
				CustomerMachineLicence licence = dbContext.CustomerMachineLicences.Where(cml => cml.Id == id).FirstOrDefault();
				if (licence != null)
				{
					DataRow dr = dt.Rows.Add();
					dr["LicenseId"] = licence.Id;
					dr["CustomerId"] = licence.CustomerId;
					dr["MachineId"] = licence.MachineId;
					dr["IssueDate"] = licence.IssueDate;
					dr["ExpiryDate"] = licence.ExpiryDate;
					dr["IssuedBy"] = licence.IssuedBy;
					dr.AcceptChanges();
				}

				// Get the component parts of the license.
				foreach (DataRow dr in dt.Rows)
				{
					// The table holds at most one row, so this loop runs once or not at all;
					// components F1, F2, F3 give "F1,F2,F3", and none give an empty string.
					string featureIds = "";
					string licenseId = dr["LicenseId"] as string;
					List<LicenseComponent> components = dbContext.LicenseComponents
						.Where(lc => lc.LicenseId == licenseId).ToList();
					for (int i = 0; i < components.Count; i++)
					{
						LicenseComponent lc = components[i];
						featureIds += lc.LicenseableFeatureId;
						if (i < components.Count - 1)
						{
							featureIds += ",";
						}
					}
					dr["LicenseFeatures"] = featureIds;
					dr.AcceptChanges();
				}
			}

			// Pack result into http message.
			// The result will be JSON whatever the client requested.
			string strData = JsonHelper.SerializeDataTableAsJsonString(dt, false, true, false, true);

			// The content is always labelled application/json in UTF-8, whatever Accept header the
			// client sent.
			clientResp = new HttpResponseMessage(HttpStatusCode.OK);
			clientResp.Content = new StringContent(strData, System.Text.Encoding.UTF8, "application/json");

			return clientResp;
		}
	}
}
