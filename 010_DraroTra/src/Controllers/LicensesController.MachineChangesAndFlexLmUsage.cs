/*
 * Exposes licensing endpoints: two that add and delete device records in the application database,
 * and three read-only reports on FlexLm and licence-feature usage. Every endpoint first requires
 * the LicenceCutter role, and all but ErrorTest then refuse with 503 until the CheckFlexLmLicenses
 * startup step has completed. The machine endpoints also reject requests with no content and,
 * unless Global.FlexLicManager reports device-based licensing, answer 501. They then read the body
 * as form data or JSON into a name/value collection. The report endpoints build a DataTable from
 * FlexLicManager state and, in device mode, from database counts. The table is returned as JSON
 * when the client accepts it, and as XML otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Licensing;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class LicensesController : ApiController
    {

        #region Machines

        /// <summary>
        /// Registers a device from MachineId, CustomerId, Description and MachineType body fields
        /// and stores it through a short-lived ApplicationDbContext. Only MachineId must be
        /// present; the other fields go to LicensingHelper.CreateNewMachine as they arrive.
        /// </summary>
        [HttpPost, Route("NewMachine"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage NewMachine(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Check that our user has the permission to perform this action
            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            // A non-null result from the role helper is already the refusal response, so it is
            // returned unchanged and nothing below runs.
            if (response != null)
                return response;

            // Check that our request has content
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
                return response;

            // Check that we have all checked 
            if (Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses) == false)
            {
                // Feature data is not usable until the startup step is recorded as done, so the
                // request is refused with a plain-text 503 instead of being processed.
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            // Check that we are using the correct licensing method
            if (Global.FlexLicManager.DeviceBasedLicensing == false)
            {
                // Machines only matter under device-based licensing; in any other mode the
                // endpoint reports 501 and touches no data.
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("Device based licensing is not implemented.");
                return response;
            }

            // evaluate body of request, could be form data or JSON

            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";

            // Stays null when the body is neither form data nor JSON. MediaType excludes
            // parameters, so "application/json; charset=utf-8" still takes the JSON branch.
            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // FirstOrDefault keeps only the first value of a repeated field and gives null when
            // the field is absent, so each of these four strings may be null.
            string machineId = WebApiHelper.GetValuesFromNvc(nvc, "MachineId").FirstOrDefault();
            string customerId = WebApiHelper.GetValuesFromNvc(nvc, "CustomerId").FirstOrDefault();
            string description = WebApiHelper.GetValuesFromNvc(nvc, "Description").FirstOrDefault();
            string mt = WebApiHelper.GetValuesFromNvc(nvc, "MachineType").FirstOrDefault();

            // A blank or whitespace-only MachineId stops the request with 400; a missing customer,
            // description or type does not.
            if (!string.IsNullOrWhiteSpace(machineId))
            {
                using (ApplicationDbContext dataContext = new ApplicationDbContext())
                {
                    // No matching customer leaves customer null, and that null is passed straight
                    // into CreateNewMachine.
                    Customer customer = dataContext.Customers.Where(c => c.Id == customerId).FirstOrDefault();
                    Machine newMachine = LicensingHelper.CreateNewMachine(machineId, customer, description, mt);
                    dataContext.Machines.Add(newMachine);
                    // The insert is committed here, before any response is built, so the OK below
                    // is only reached after SaveChanges returns.
                    dataContext.SaveChanges();
                }
            }
            else
            {
                // Plain-text 400 for a missing machine id; no database work has been done at this
                // point.
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
                return response;
            }

            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent("Machine added successfully", System.Text.Encoding.UTF8);
            return response;
        }

        /// <summary>
        /// Removes one or more devices named by MachineId fields, reached by POST or DELETE. The
        /// role, content, startup and licensing-mode checks run in the same order as in NewMachine.
        /// </summary>
        [HttpPost, HttpDelete, Route("DeleteMachine"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteMachine(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Check that our user has the permission to perform this action
            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (response != null)
                return response;

            // Check that our request has content
            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
                return response;

            // Check that we have all checked 
            if (Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses) == false)
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            // Check that we are using the correct licensing method
            if (Global.FlexLicManager.DeviceBasedLicensing == false)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotImplemented);
                response.Content = new StringContent("Device based licensing is not implemented.");
                return response;
            }

            // evaluate body of request, could be form data or JSON

            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";

            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Unlike NewMachine, every MachineId value is kept, so one request can name several
            // devices.
            string[] machineIdArr = WebApiHelper.GetValuesFromNvc(nvc, "MachineId");

            // With no MachineId values at all the request ends with 400 and no context is opened.
            if (machineIdArr.Count() > 0)
            {
                using (ApplicationDbContext dataContext = new ApplicationDbContext())
                {
                    List<Machine> machinesToRemove = new List<Machine>();
                    foreach (string id in machineIdArr)
                    {
                        // One query per requested id. Ids with no stored machine are skipped
                        // silently rather than failing the request.
                        Machine machine = dataContext.Machines.Where(c => c.Id == id).FirstOrDefault();
                        if (machine != null)
                            machinesToRemove.Add(machine);
                    }
                    // All found machines are removed in a single SaveChanges. For example, ids "A"
                    // and "B" where only "A" exists delete "A" alone.
                    dataContext.Machines.RemoveRange(machinesToRemove);
                    dataContext.SaveChanges();
                }

                // The success message is sent whenever at least one id was supplied, even if none
                // of them matched a stored machine.
                response = new HttpResponseMessage(HttpStatusCode.OK);
                response.Content = new StringContent("Machine deletion successful", System.Text.Encoding.UTF8);
            }
            else
            {
                response = new HttpResponseMessage(HttpStatusCode.BadRequest);
                response.Content = new StringContent("Invalid input");
            }

            return response;
        }

        /// <summary>
        /// Answers any GET or POST on ErrorTest with an empty 200 OK, without the role or startup
        /// checks the other endpoints apply.
        /// </summary>
        [HttpGet, HttpPost, Route("ErrorTest"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage RaiseAnException(HttpRequestMessage request)
        {
            return new HttpResponseMessage(HttpStatusCode.OK);
        }

        #endregion

        #region FlexLm

        /// <summary>
        /// Reports which server-side FlexLm features are present, as rows of name, Available flag
        /// and description. The feature list depends on LicensingMode2021. Presence is read from
        /// FlexLicManager's saved feature info, so no database access is needed.
        /// </summary>
        [HttpGet, Route("FlexLmForServer"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetFlexLmUsageTableServer(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Check that our user has the permission to perform this action
            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (response != null)
                return response;

            // Check that we have all checked 
            if (Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses) == false)
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            string mimeType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    mimeType = "application/json";
            }

            // Generate a result table
            DataTable table = new DataTable("FlexLmFeatures");
            // Three columns: feature name, a bool that is true only when the saved count is above
            // zero, and a fixed description.
            table.Columns.Add("FlexLmFeature", typeof(string));
            table.Columns.Add("Available", typeof(bool));
            table.Columns.Add("Desc", typeof(string));

            List<object[]> cmlFeatureToCheckWithDescriptions = new List<object[]>();
            // The 2021 licensing mode checks a longer list of feature names; the other mode checks
            // only the two listed in the else branch.
            if (Global.FlexLicManager.LicensingMode2021 == true)
            {
                // Constantly used licences
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_Experience_ENT", "Allows use of \"Enterprise\" features such as MSSQL database and ADFS support." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_Experience_Animation", "Allows animation experiences to be extracted from input CAD data, uploaded to the server and delivered to clients." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_Experience_Comments", "Allows comments to be uploaded to the server." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_Experience_Checklist", "Allows checklists to be created and uploaded to the server and consumed on clients." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_Collaboration", "Allows collaboration sessions between clients." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "DirectModel_GCO_XR", "Allows TVP to process uploaded JT files. The Converters license is still required." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "GCO_DirectModel_XR", "Allows TVP to create JT files as output to uploaded file processing. The Converters license is still required." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_Experience_Guides", "Allows use of guides. Without this no \"Guide Author\" or \"Guide Operator\" license features are available." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_Experience_VDT", "Allows use of \"Visual Digital Twin\". Without this no \"VDT\" license features are available." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_Experience_ARR", "Allows use of \"Azure Remote Renderer\". Without this no \"ARR\" license features are available." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_Experience_ASA", "Allows use of \"Azure Spacial Anchoring\". Without this no \"ASA\" license features are available." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_Cintoo", "Allows use of \"CINTOO\". Without this no \"CINTOO\" license features are available." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_360_Viewer", "Allows use of \"360 Viewer\". Without this no \"360 Viewer\" license features are available." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "XR_Experience_TandM", "User can load \"Time and motion\" content on their device." });
            }
            else
            {
                // Constantly used licences
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "DR_DesignReview", "Allows single user sessions." });
                cmlFeatureToCheckWithDescriptions.Add(new object[] { "DR_Collaboration", "Allows collaboration sessions between clients." });
            }

            foreach (object[] thisFeature in cmlFeatureToCheckWithDescriptions)
            {
                string cmlFeatureName = thisFeature[0] as string;
                // A feature with no saved info counts as zero, so it shows as unavailable instead
                // of causing an error.
                FlexLmFeatureBasicInfo flmResult = Global.FlexLicManager.GetSavedFeatureBasicInfo(cmlFeatureName);
                int currentFlex = 0;
                if (flmResult != null)
                    currentFlex = flmResult.Count;
                string desc = thisFeature[1] as string;
                // For example, a saved Count of 3 gives Available = true, while 0 or missing info
                // gives false.
                table.Rows.Add(new object[] { cmlFeatureName, currentFlex > 0, desc });
            }

            // Convert the table to the correct format for output
            switch (mimeType)
            {
                // JSON output of the same table, through the shared helper used by all three
                // reports.
                case "application/json":
                    response = WebApiHelper.DataTableToJsonResponse(table, false, 0, true);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = WebApiHelper.DataTableToMsExcelResponse(table);
                    break;
                case "text/csv":
                    response = WebApiHelper.DataTableToCsvResponse(table);
                    break;
                default:
                    // The XML branch passes "FlexLmFeature" to the XML helper along with the
                    // table; the JSON branch above passes no such name.
                    response = WebApiHelper.DataTableToXmlResponse(table, "FlexLmFeature", true, false, 0);
                    break;
            }

            return response;
        }

        /// <summary>
        /// Reports, for each FlexLm feature that backs a licence feature, how many are in use
        /// against the total. Where the in-use count comes from depends on the mode: the checkout
        /// manager when licensing is user-based, and the database otherwise.
        /// </summary>
        [HttpGet, Route("FlexLmForCml"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetFlexLmUsageTable(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Check that our user has the permission to perform this action
            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (response != null)
                return response;

            // Check that we have all checked 
            if (Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses) == false)
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            string mimeType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    mimeType = "application/json";
            }

            // Generate a result table
            DataTable table = new DataTable("FlexLmFeatures");
            table.Columns.Add("FlexLmFeature", typeof(string));
            table.Columns.Add("InUse", typeof(int));
            table.Columns.Add("Total", typeof(int));
            table.Columns.Add("Desc", typeof(string));

            // User-based mode counts live checkouts held by the checkout manager. Only licence
            // features that name a PerLicenseFlexLmFeature become rows.
            if (Global.FlexLicManager.UserBasedLicensing == true)
            {
                // Cover the multi user licence
                foreach (LicensableFeatureInfo lfi in Global.FlexLicManager.CmlLicenseFeatures.Where(a => a.PerLicenseFlexLmFeature != null))
                {
                    string currentFlex = lfi.PerLicenseFlexLmFeature;
                    // Counts checkout entries whose Feature equals the licence feature id. The
                    // checkout list is fetched again on each loop pass.
                    int checkedOut = Global.FlexLicManager.CheckoutManager.ShowCheckedoutFeatures().Where(a => a.Feature == lfi.Id).Count();
                    int limit = lfi.Limit;
                    // Features with a Limit of 0 are left out of the table. For example, Limit 5
                    // with 2 checkouts gives the row (feature, 2, 5, description).
                    if (limit != 0)
                    {
                        string des = $"Each FlexLm feature adds one \"{ lfi.Id }\" license feature to the pool.";
                        table.Rows.Add(new object[] { currentFlex, checkedOut, limit, des });
                    }
                }
            }
            else
            {
                using (ApplicationDbContext dataContext = new ApplicationDbContext())
                {
                    // Cover the single user licence 
                    string currentFlex = Global.FlexLicManager.GetDeviceFeatureName();
                    // In device mode the first row is the device feature itself: in-use is the
                    // database count of active pro licences.
                    int checkedOut = LicensingHelper.GetActiveProLicenceCount(dataContext);
                    int limit = 0;
                    // The total comes from the saved FlexLm count and stays 0 when nothing is
                    // saved for the device feature name.
                    FlexLmFeatureBasicInfo flmResult = Global.FlexLicManager.GetSavedFeatureBasicInfo(currentFlex);
                    if (flmResult != null)
                        limit = flmResult.Count;
                    string des = $"Denotes the number of licenses that can be active at any one time.";
                    table.Rows.Add(new object[] { currentFlex, checkedOut, limit, des });

                    // The same per-licence features as the user-based branch follow, but in-use is
                    // counted from the database for each licence feature id.
                    foreach (LicensableFeatureInfo lfi in Global.FlexLicManager.CmlLicenseFeatures.Where(a => a.PerLicenseFlexLmFeature != null))
                    {
                        currentFlex = lfi.PerLicenseFlexLmFeature;
                        checkedOut = LicensingHelper.GetActiveLicenceFeatureCount(dataContext, lfi.Id);
                        limit = lfi.Limit;
                        if (limit != 0)
                        {
                            des = $"Each FlexLm feature adds one \"{ lfi.Id }\" license feature to the pool.";
                            table.Rows.Add(new object[] { currentFlex, checkedOut, limit, des });
                        }
                    }
                }
            }

            // Convert the table to the correct format for output
            switch (mimeType)
            {
                case "application/json":
                    response = WebApiHelper.DataTableToJsonResponse(table, false, 0, true);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = WebApiHelper.DataTableToMsExcelResponse(table);
                    break;
                case "text/csv":
                    response = WebApiHelper.DataTableToCsvResponse(table);
                    break;
                default:
                    response = WebApiHelper.DataTableToXmlResponse(table, "FlexLmFeature", true, false, 0);
                    break;
            }

            return response;
        }

        /// <summary>
        /// Lists every licence feature with in-use count, total, name and description, so that
        /// usage can be shown per licence feature and not only per FlexLm feature. The in-use
        /// numbers come from the same sources as in FlexLmForCml, chosen by licensing mode.
        /// </summary>
        [HttpGet, Route("FeatureUsageTable"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetFeatureLmUsageTable(HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Check that our user has the permission to perform this action
            response = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (response != null)
                return response;

            // Check that we have all checked 
            if (Global.HasCompletedStep(Global.StartupSteps.CheckFlexLmLicenses) == false)
            {
                response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                response.Content = new StringContent("Server is starting");
                return response;
            }

            string mimeType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    mimeType = "application/json";
            }

            // Generate a result table
            DataTable table = new DataTable("Features");
            // The Id column holds the licence feature id here, not the FlexLm feature name used by
            // the other two reports.
            table.Columns.Add("Id", typeof(string));
            table.Columns.Add("InUse", typeof(int));
            table.Columns.Add("Total", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Desc", typeof(string));

            if (Global.FlexLicManager.UserBasedLicensing == true)
            {
                // Every licence feature is a candidate, including those without a
                // PerLicenseFlexLmFeature; only a Limit of 0 excludes one.
                foreach (LicensableFeatureInfo lfi in Global.FlexLicManager.CmlLicenseFeatures)
                {
                    string id = lfi.Id;
                    string name = lfi.Name;
                    string desc = lfi.Description;
                    // The in-use count comes from matching checkout entries by feature id, the
                    // same as in FlexLmForCml.
                    int checkedOut = Global.FlexLicManager.CheckoutManager.ShowCheckedoutFeatures().Where(a => a.Feature == lfi.Id).Count();
                    int limit = lfi.Limit;
                    if (limit != 0)
                        table.Rows.Add(new object[] { id, checkedOut, limit, name, desc });
                }
            }
            else
            {
                using (ApplicationDbContext dataContext = new ApplicationDbContext())
                {
                    // Cover the device licence 
                    string id = Global.FlexLicManager.GetDeviceFeatureName();
                    // The device row is built first, using the active pro licence count from the
                    // database against the saved FlexLm count.
                    int checkedOut = LicensingHelper.GetActiveProLicenceCount(dataContext);
                    int limit = 0;
                    FlexLmFeatureBasicInfo flmResult = Global.FlexLicManager.GetSavedFeatureBasicInfo(id);
                    if (flmResult != null)
                        limit = flmResult.Count;
                    // The device row has no display name, so its Name column gets null, while Desc
                    // carries a fixed explanation.
                    string name = null;
                    string desc = $"Denotes the number of licenses that can be active at any one time.";
                    table.Rows.Add(new object[] { id, checkedOut, limit, name, desc });

                    // Cover the multi user licence
                    foreach (LicensableFeatureInfo lfi in Global.FlexLicManager.CmlLicenseFeatures)
                    {
                        id = lfi.Id;
                        name = lfi.Name;
                        desc = lfi.Description;
                        // Each licence feature's in-use value is a database count for that feature
                        // id, read in the same context as the device row.
                        checkedOut = LicensingHelper.GetActiveLicenceFeatureCount(dataContext, lfi.Id);
                        limit = lfi.Limit;
                        if (limit != 0)
                            table.Rows.Add(new object[] { id, checkedOut, limit, name, desc });
                    }
                }
            }

            // Convert the table to the correct format for output
            switch (mimeType)
            {
                case "application/json":
                    response = WebApiHelper.DataTableToJsonResponse(table, false, 0, true);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    response = WebApiHelper.DataTableToMsExcelResponse(table);
                    break;
                case "text/csv":
                    response = WebApiHelper.DataTableToCsvResponse(table);
                    break;
                default:
                    // The XML branch passes "FlexLmFeature" to the helper, the same argument as
                    // the other two reports, even though this table is named "Features".
                    response = WebApiHelper.DataTableToXmlResponse(table, "FlexLmFeature", true, false, 0);
                    break;
            }

            return response;
        }

        #endregion
    }
}
