using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Http;
using DraroTra.EFContext.Application;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
	//UserData controller class
	[RoutePrefix("UserData")]
	public partial class UserDataController : ApiController
	{

		//ReturnUserNames function
		[HttpGet]
		[Route("UserNames")]
		[System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ReturnUserNames(HttpRequestMessage request)
		{
			HttpResponseMessage response;

			// Determine if user is authenticated as an admin or an administrative user
			if ((response = Logic.WebApiHelper.RedirectUnlessInAnyListedRole(
						   User, new string[] { "Admin", "SubAdmin" })
						  ) != null)
				return response;

			//Confirm that the request body is not null
			if ((response = WebApiHelper.RedirectNullContent(request)) != null)
				return response;

			//Setup desired response format

			string returnFormat = "application/xml"; //default format to send response in
			// Only an exact "application/json" entry switches to JSON. A wildcard, another type or
			// an absent Accept header gives XML.
			if (request.Headers.Accept != null)
				if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
					returnFormat = "application/json";

			//Check to see if users should be grouped by company
			bool segregateUsersByCompany = false;
			// A missing or unparsable setting leaves the flag false, so every user is listed.
			bool.TryParse(ConfigurationManager.AppSettings["SegregateUsersByCompany"], out segregateUsersByCompany);

			//Create a string array to store all of the usernames
			string[] userNames = new string[0];

			//Create an 'Application Database Context' for interfacing with the application's sql databases
			using (var context = new ApplicationDbContext())
			{
				//If company segregation isn't enabled or the user is in the "admin" role the "Select" query will be built
				//in a manner to produce a list of all usernames, excluding that of the current user
				if (!segregateUsersByCompany || User.IsInRole("Admin"))
				{
					// Disabled accounts are not filtered out here, unlike in
					// ReturnSessionUserData. The current user is matched by user name rather than
					// by ID.
					userNames = context.Users.Where(a => a.UserName != User.Identity.Name).Select(a => a.UserName).ToArray();
				}

				//Otherwise, "Select" query will be built to grab all usernames for the current users company
				else
				{
					//Get the ID and company of the current user
					var userId = User.Identity.GetUserId();
					if (userId != null)
					{
						// If there is no profile row, company is null and falls to the empty-list
						// branch below rather than matching users whose company is null.
						var company = context.UserProfiles.Where(a => a.Id == userId).Select(a => a.CompanyName).FirstOrDefault();

						//If a company was successfully retrieved a username list containing all users in the same company as current
						//user will be created
						if (!string.IsNullOrWhiteSpace(company))
						{
							// This is an inner join, so a user with no profile row is dropped. A
							// user with more than one matching profile row would be listed once
							// per row.
							userNames = context.Users.Where(a => a.UserName != User.Identity.Name).
							SelectMany(u => context.UserProfiles.Where(a => a.Id == u.Id && a.CompanyName == company), (u, up) => u.UserName).ToArray();
						}

						//Otherwise an empty array will be created
						else
						{
							userNames = new string[0];
						}
					}

					//Without a user ID an empty array will be created
					else
					{
						userNames = new string[0];
					}
				}
			}

			//Create a data table to store the contents of the 'UserName' list
			var userNamesDT = new DataTable("ArrayOfUserName");
			userNamesDT.Columns.Add("UserName", typeof(string));

			//For each 'UserName' in the list, a new row is added to the data table
			foreach (var a in userNames)
			{
				var dr = userNamesDT.Rows.Add();
				dr["UserName"] = a;
				dr.AcceptChanges();
			}

			//Declare an 'HttpResponseMessage'
			HttpResponseMessage responseMessage;

			//If the desired response format is json, the 'HttpResponseMessage' content
			//will be the 'Json' string version of the data table
			if (returnFormat.Contains("application/json"))
			{
				string responseContent = JsonHelper.SerializeDataTableAsJsonString(userNamesDT, false, true, false, true);
				responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
				responseMessage.Content = new StringContent(responseContent, Encoding.UTF8, "application/json");
			}

			//Otherwise, the 'HttpResponseMessage' content will be the xml string version of the data table
			else
			{
				string responseContent = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsXmlDocument(userNamesDT, "UserName", false), Encoding.UTF8);
				responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
				responseMessage.Content = new StringContent(responseContent, Encoding.UTF8, "application/xml");
				return responseMessage;
			}

			//Return the 'HttpResponseMessage'
			return responseMessage;
		}

		//ReturnSessionUserData function
		[HttpGet]
		[Route("UserProfiles")]
		[System.Web.Http.Cors.EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ReturnSessionUserData(HttpRequestMessage request)
		{
			HttpResponseMessage response;
			if ((response = WebApiHelper.RedirectAnonymousUsers(User)) != null)
				return response;

			//Setup desired response format

			string returnFormat = "application/xml"; //default format to send response in
			if (request.Headers.Accept != null)
				if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
					returnFormat = "application/json";

			DataTable outputDataTable = new DataTable();
			outputDataTable.Columns.Add("Id", typeof(string));
			outputDataTable.Columns.Add("ContactName", typeof(string));
			outputDataTable.Columns.Add("CompanyName", typeof(string));
			outputDataTable.Columns.Add("Department", typeof(string));
			outputDataTable.Columns.Add("Email", typeof(string));
			outputDataTable.Columns.Add("Avatar", typeof(string));
			outputDataTable.Columns.Add("Avatar3D", typeof(string));
			outputDataTable.Columns.Add("Avatar3DColour", typeof(string));

			//Check to see if users should be grouped by company
			bool segregateUsersByCompany = false;
			bool.TryParse(ConfigurationManager.AppSettings["SegregateUsersByCompany"], out segregateUsersByCompany);
			// Admins always see every enabled user. Only non-admins are limited when segregation
			// is on.
			bool restrictToCompany = segregateUsersByCompany && !User.IsInRole("Admin");

			using (var context = new ApplicationDbContext())
			{
				string company = null;
				if (restrictToCompany)
				{
					var userId = User.Identity.GetUserId();
					if (userId != null)
						company = context.UserProfiles.Where(a => a.Id == userId).Select(a => a.CompanyName).FirstOrDefault();
				}
				bool hasCompany = !string.IsNullOrWhiteSpace(company);

				// When the results are restricted and the caller's company is blank or missing,
				// hasCompany is false and the query returns no rows. The caller's own profile is
				// included here, and only enabled users appear.
				var query = from u in context.Users.Where(u => u.Enabled)
							from up in context.UserProfiles.Where(up => up.Id == u.Id)
							where !restrictToCompany || (hasCompany && up.CompanyName == company)
							select new
							{
								Up = up,
								u.Email,
							};

				foreach (var a in query)
				{
					var dr = outputDataTable.Rows.Add();
					dr["Id"] = a.Up.Id;
					dr["ContactName"] = a.Up.ContactName;
					dr["CompanyName"] = a.Up.CompanyName;
					dr["Department"] = a.Up.Department;
					dr["Email"] = a.Email;
					dr["Avatar"] = a.Up.Avatar;
					dr["Avatar3D"] = a.Up.Avatar3D;
					dr["Avatar3DColour"] = a.Up.Avatar3DColour;
					dr.AcceptChanges();
				}
			}

			// The name is set before hashing and serialising, so both see the same table.
			outputDataTable.TableName = "ArrayOfUserProfile";

			// The key must be exactly "crc_only", with the same case. If it appears more than
			// once, the first value wins.
			var crcOnly = request.GetQueryNameValuePairs()
				.Where(a => string.Compare(a.Key, "crc_only") == 0)
				.Select(a => a.Value)
				.FirstOrDefault();
			bool crcOnlyVal = false;
			// A value that is missing or not a boolean, such as "yes", is treated as false and the
			// full data is returned.
			if (crcOnly == null)
				crcOnly = "false";

			//If the request is for crc check only, only the checksum of the data table is returned
			if (bool.TryParse(crcOnly, out crcOnlyVal) && crcOnlyVal)
			{
				// The checksum comes from the same rows the full response would carry, so it only
				// changes when those rows change.
				response = WebApiHelper.DataTableToSha1StringResponse(outputDataTable);
				return response;
			}

			if (returnFormat.Contains("application/json"))
			{
				string responseContent = JsonHelper.SerializeDataTableAsJsonString(outputDataTable, false, true, false, true);
				response = new HttpResponseMessage(HttpStatusCode.OK);
				response.Content = new StringContent(responseContent, Encoding.UTF8, "application/json");
			}
			else
			{
				string responseContent = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsXmlDocument(outputDataTable, "UserProfile", false), Encoding.UTF8);
				response = new HttpResponseMessage(HttpStatusCode.OK);
				response.Content = new StringContent(responseContent, Encoding.UTF8, "application/xml");
				return response;
			}

			return response;
		}
	}
}
