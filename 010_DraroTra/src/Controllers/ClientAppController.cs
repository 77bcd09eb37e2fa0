/*
 * Serves web API endpoints under the ClientApp prefix. Client applications use them to read
 * preferences, and administrators use them to add, edit and delete preferences; they also report
 * licensed features, configured OpenID Connect providers, server software versions and WebRTC
 * server addresses. Each read endpoint builds a DataTable in memory from the database, app
 * settings, a config file or global objects, then serializes it to XML or JSON depending on the
 * Accept header. Preference rows live in the ClientApplicationPreferences set of an
 * ApplicationDbContext that is opened per request and disposed before the response is built. The
 * add, edit and delete endpoints change that set after a role check and after parsing form,
 * multipart or JSON bodies into a NameValueCollection. Preferences taken from
 * SetClientAppPref_Any_ app settings appear in the /Preferences listing but not the per-type one,
 * and their ids are not GUIDs, so delete skips them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml;
using System.IO;
using System.Configuration;
using System.Text;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.Logic;
using NodaTime;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Every action here carries EnableCors allowing any origin, header and method, and exposes the
    /// ETag header to browser scripts. The preference reads, Functionality, OidcProviders and
    /// ServerSoftware actions contain no role or sign-in check of their own.
    /// </summary>
    [RoutePrefix("ClientApp")]
    public class ClientAppController : ApiController
    {

        /// <summary>
        /// Returns preferences from three sources in this order: database rows, descriptions merged
        /// in from ClientAppPreferences.config when desc=true, then app-setting preferences
        /// appended as ClientType Any. With no query string, only database rows whose ClientType
        /// lower-cases to 'any' are listed. For example, ?all=TRUE&amp;desc=true lists rows of
        /// every client type with descriptions.
        /// </summary>
        [Route("Preferences")]
        [HttpGet()]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetClientAppPreferences(HttpRequestMessage request)
        {
            HttpResponseMessage ret = null;

            // determine what response type to respond with
            string retType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    retType = "application/json";
                }
            }

            // Each flag is set by any query pair whose key and value match case-insensitively, so
            // ALL=True counts and all=false&all=true also sets it. A value such as all=1 leaves
            // the flag false.
            bool getAll = request.GetQueryNameValuePairs().Where(a => a.Key.ToLower() == "all" && a.Value.ToLower() == "true").Any();
            bool getDescriptions = request.GetQueryNameValuePairs().Where(a => a.Key.ToLower() == "desc" && a.Value.ToLower() == "true").Any();

            // The table is named ArrayOfPreference, and its rows are handed to the XML serializer
            // below with the element name Preference. The same columns feed the JSON branch.
            DataTable prefs = new DataTable("ArrayOfPreference");
            prefs.Columns.Add("Id", typeof(string));
            prefs.Columns.Add("ClientType", typeof(string));
            prefs.Columns.Add("Name", typeof(string));
            prefs.Columns.Add("Value", typeof(string));


            // first, get all the preferences from the database and add them to the table
            using (ApplicationDbContext ctx = new ApplicationDbContext())
            {
                // When getAll is true the filter collapses to true and every row is returned;
                // otherwise ClientType must lower-case to 'any'. Rows are sorted by Name, and the
                // ids copied here are the strings that the edit and delete endpoints look up.
                foreach (ClientApplicationPreference cap in ctx.ClientApplicationPreferences.Where(a => (getAll || a.ClientType.ToLower() == "any")).OrderBy(a => a.Name))
                {
                    DataRow dr = prefs.Rows.Add();
                    dr["Id"] = cap.Id;
                    dr["ClientType"] = cap.ClientType;
                    dr["Name"] = cap.Name;
                    dr["Value"] = cap.Value;

                    dr.AcceptChanges();
                }
            }

            // then, if descriptions are requested, get descriptions from the client preferences spec
            if (getDescriptions)
            {
                // The Description column exists only when desc=true, so without it the output has
                // no Description field at all.
                prefs.Columns.Add("Description");

                // load client app preferences
                foreach (DataRow defaultPref in ClientAppPreferenceHelper.ReadClientAppPrefsConfigAsDataTable(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClientAppPreferences.config")).Rows)
                {
                    string defaultPropName = defaultPref["Name"] as string;
                    string defaultPropDesc = defaultPref["Description"] as string;
                    // Matches on exact, case-sensitive Name and takes the first hit. Spec entries
                    // with no database row are ignored. If two database rows share a name, for
                    // example one Any and one client-specific when all=true, only the first one
                    // found gets the description.
                    DataRow dr = prefs.Rows.Cast<DataRow>().Where(a => a["Name"] as string == defaultPropName).FirstOrDefault();

                    if (dr != null)
                    {
                        dr["Description"] = defaultPropDesc;
                        dr.AcceptChanges();
                    }
                }
            }


            // and then, from the web config, for any properties beginning with SetClientAppPref_Any_
            // e.g. the config file contains <add key="SetClientAppPref_Any_locktimeout" value="60" />
            // the rows are added directly

            var nonDeletablePrefsList = ConfigurationManager.AppSettings.AllKeys
                .Where(a => a.StartsWith("SetClientAppPref_Any_"))
                .ToArray();

            // counter gives each config-based row a running id, NonDeletable_0, NonDeletable_1 and
            // so on, in AppSettings key order. These ids are not GUIDs, so the delete endpoint's
            // Guid.TryParse skips them and edit finds no database row for them.
            int counter = 0;
            foreach (string nonDeletablePref in nonDeletablePrefsList)
            {
                // Replace removes every occurrence of the prefix, so
                // SetClientAppPref_Any_locktimeout becomes locktimeout. The name is not compared
                // with names already in the table, so a database row and a config row can share a
                // name.
                string name = nonDeletablePref.Replace("SetClientAppPref_Any_", "");
                string value = ConfigurationManager.AppSettings[nonDeletablePref];

                DataRow newPref = prefs.Rows.Add();
                // Config rows are labeled Any whatever the all flag says. Because they are
                // appended after the description pass, their Description cell stays empty even
                // when desc=true.
                newPref["ClientType"] = "Any";
                // Id is specific to the row that was added to this particular ArrayOfClientAppPref
                // it is technically possible to use this Id for edit and delete operations, 
                // so the user may use it to delete a instance-based property but not a config-based property
                newPref["Id"] = string.Format("NonDeletable_{0}", counter);
                newPref["Name"] = name;
                newPref["Value"] = value;

                newPref.AcceptChanges();

                counter++;
            }


            // serialize result
            if (retType.Contains("application/json") == true)
            {
                string sJson = JsonHelper.SerializeDataTableAsJsonString(prefs, false, true, false, true);

                ret = new HttpResponseMessage(HttpStatusCode.OK);
                ret.Content = new StringContent(sJson, Encoding.UTF8, "application/json");
            }
            else
            {

                XmlDocument resultXml = XmlHelper.SerializeDataTableAsXmlDocument(prefs, "Preference");

                // A null document from the serializer is reported as 404 Not Found with no
                // content.
                if (resultXml == null)
                {
                    ret = new HttpResponseMessage(HttpStatusCode.NotFound);
                }
                else
                {
                    // The XML text is written as UTF-8, and the same encoding is given to
                    // StringContent so the charset in the header agrees with the text.
                    string xmlstr = XmlHelper.WriteXmlToString(resultXml, Encoding.UTF8);

                    ret = new HttpResponseMessage(HttpStatusCode.OK);
                    ret.Content = new StringContent(xmlstr, Encoding.UTF8, "application/xml");
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the preferences for one client type merged with the Any preferences; a
        /// type-specific row hides an Any row of the same name, compared case-insensitively. For
        /// example, type Viewer with lock=1, plus Any rows lock=0 and timeout=60, gives lock=1 with
        /// the Viewer row's id, and timeout=60. This route adds no descriptions and no app-setting
        /// preferences.
        /// </summary>
        [Route("{clientType}/Preferences")]
        [HttpGet()]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetClientAppPreferencesByType(HttpRequestMessage request, string clientType)
        {
            // Lower-casing the route value lets it match the lower-cased ClientType in the query
            // below, so Viewer, viewer and VIEWER select the same rows.
            if (clientType != null)
            {
                clientType = clientType.ToLower();
            }

            HttpResponseMessage ret = null;

            // determine what response type to respond with
            string retType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    retType = "application/json";
                }
            }

            // No ClientType column is included, so rows from the requested type and from Any look
            // the same in the output.
            DataTable prefs = new DataTable("ArrayOfPreference");
            prefs.Columns.Add("Id", typeof(string));
            prefs.Columns.Add("Name", typeof(string));
            prefs.Columns.Add("Value", typeof(string));

            // first, get all the preferences from the database and add them to the table
            using (ApplicationDbContext ctx = new ApplicationDbContext())
            {
                // Type-specific rows go in first, sorted by Name, so the check in the next loop
                // lets them win over Any rows. Several rows with the same name inside one type are
                // all kept.
                foreach (ClientApplicationPreference cap in ctx.ClientApplicationPreferences.Where(a => a.ClientType.ToLower() == clientType).OrderBy(a => a.Name))
                {
                    DataRow dr = prefs.Rows.Add();
                    dr["Id"] = cap.Id;
                    dr["Name"] = cap.Name;
                    dr["Value"] = cap.Value;

                    dr.AcceptChanges();
                }

                // now check for anonymous preferences that are supposed to be available to all clients but not already part of the table.
                // because there can be cases where only one client does something with the preferences
                // e.g. iFace needs to be able to lock going into the viewer even if the viewer is originally going to be sent the lock flags Any
                foreach (ClientApplicationPreference cap in ctx.ClientApplicationPreferences.Where(a=>a.ClientType.ToLower()=="any").OrderBy(a => a.Name))
                {
                    // Scans the rows added so far, skipping null names and comparing lower-cased
                    // names, so LockTimeout for the type hides locktimeout under Any. When the
                    // route's type is itself 'any', the first loop has already added every Any
                    // row, so this loop adds nothing.
                    if (prefs.Rows.Cast<DataRow>().Where(dri => dri["Name"] != DBNull.Value && ((string)dri["Name"]).ToLower() == cap.Name.ToLower()).Any() == false)
                    {
                        // this 'Any' preference hasn't been added to the results yet.
                        DataRow dr = prefs.Rows.Add();
                        // An appended Any row keeps its own id, so a client editing it by id
                        // changes the shared Any preference, not a type-specific copy. The output
                        // is two Name-sorted runs, type rows then added Any rows, not one sorted
                        // list.
                        dr["Id"] = cap.Id;
                        dr["Name"] = cap.Name;
                        dr["Value"] = cap.Value;

                        dr.AcceptChanges();
                    }
                }
            }

            // serialize result
            if (retType.Contains("application/json") == true)
            {
                string sJson = JsonHelper.SerializeDataTableAsJsonString(prefs, false, true, false, true);

                ret = new HttpResponseMessage(HttpStatusCode.OK);
                ret.Content = new StringContent(sJson, Encoding.UTF8, "application/json");
            }
            else
            {

                XmlDocument resultXml = XmlHelper.SerializeDataTableAsXmlDocument(prefs, "Preference");

                if (resultXml == null)
                {
                    ret = new HttpResponseMessage(HttpStatusCode.NotFound);
                }
                else
                {
                    string xmlstr = XmlHelper.WriteXmlToString(resultXml, Encoding.UTF8);

                    ret = new HttpResponseMessage(HttpStatusCode.OK);
                    ret.Content = new StringContent(xmlstr, Encoding.UTF8, "application/xml");
                }
            }

            return ret;
        }

        /// <summary>
        /// Creates a preference for an Admin caller. The role check and the null-content check each
        /// return their own response when they produce one, and the body is parsed only if both
        /// return null. A new row gets a fresh GUID id and the ClientType exactly as sent; reads
        /// lower-case ClientType, so Viewer and viewer behave as one type.
        /// </summary>
        [Route("Preferences/Add")]
        [HttpPost()]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage AddClientAppPreference(HttpRequestMessage request)
        {
            HttpResponseMessage ret = null;


            ret = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (ret != null)
            {
                // return redirect
                return ret;
            }

            ret = WebApiHelper.RedirectNullContent(request);
            if (ret != null)
            {
                // return error: null posted data
                return ret;
            }


            // parse post file data into client app preferences
            NameValueCollection reqData = null;
            // The null-conditional operator and ?? turn a missing Content-Type header into an
            // empty string, so the JSON comparison below cannot throw. MediaType excludes
            // parameters, so 'application/json; charset=utf-8' still matches.
            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";
            // Form data is tried first, then multipart, then JSON. Any other content type leaves
            // reqData null for the lookups below.
            if (request.Content.IsFormData())
            {
                // parse as formData
                reqData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                reqData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                // try to parse as json
                reqData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }


            // post args (regardless of method)
            string clientType = WebApiHelper.GetValuesFromNvc(reqData, "ClientType").FirstOrDefault();
            // Only the first value of each key is used, so extra Name or Value entries in the body
            // are ignored.
            string name = WebApiHelper.GetValuesFromNvc(reqData, "Name").FirstOrDefault();
            string value = WebApiHelper.GetValuesFromNvc(reqData, "Value").FirstOrDefault();


            bool valid = true;

            // Whitespace-only values count as missing, so Name='  ' yields 400 Invalid input.
            // Values that pass are stored untrimmed, so ' x ' is saved with its spaces.
            if (string.IsNullOrWhiteSpace(name)
                || string.IsNullOrWhiteSpace(value)
                || string.IsNullOrWhiteSpace(clientType))
            {
                valid = false;
            }

            if (valid == true)
            {
                using (ApplicationDbContext ctx = new ApplicationDbContext())
                {
                    // ClientType is lower-cased on both sides, and Name is compared with ==. LINQ
                    // to Entities runs this comparison in the database, so whether Name ignores
                    // case depends on the column collation. A match stops the add with 409
                    // Conflict.
                    ClientApplicationPreference existingPref = ctx.ClientApplicationPreferences.Where(a => a.ClientType.ToLower() == clientType.ToLower() && a.Name == name).FirstOrDefault();


                    if (existingPref == null)
                    {
                        ClientApplicationPreference pref = new ClientApplicationPreference();

                        pref.Id = Guid.NewGuid().ToString();
                        pref.ClientType = clientType;
                        pref.Name = name;
                        pref.Value = value;

                        ctx.ClientApplicationPreferences.Add(pref);
                        // SaveChanges commits the insert inside the using block, before the
                        // context is disposed. The success log entry is written only after the
                        // insert.
                        ctx.SaveChanges();
                    }
                    else
                    {
                        // The failed attempt is logged with the caller's user id before the 409
                        // response, whose body repeats the log text.
                        UsageLogHelper.AddUsageLogEntry( "ClientApplicationPreference", "AddFail", true, 2, User.Identity.GetUserId(), $"A property named '{name}' already exists for client {clientType}.");

                        ret = new HttpResponseMessage(HttpStatusCode.Conflict);
                        ret.Content = new StringContent($"A property named '{name}' already exists for client {clientType}.");

                        return ret;
                    }
                }

                UsageLogHelper.AddUsageLogEntry( "ClientApplicationPreference", "Add", true, 2, User.Identity.GetUserId(), $"Added setting: ClientType={clientType} Name={name}, Value={value}");

                ret = new HttpResponseMessage(HttpStatusCode.OK);
                ret.Content = new StringContent("ClientApplicationPreference add successful", Encoding.UTF8);
            }
            else
            {
                // Reached when any of ClientType, Name or Value is blank; nothing is written to
                // the database or the usage log.
                ret = new HttpResponseMessage(HttpStatusCode.BadRequest);
                ret.Content = new StringContent("Invalid input");
            }

            return ret;
        }

        /// <summary>
        /// Replaces the ClientType, Name and Value of the row with the given Id, for Admin callers.
        /// All four fields are required, so changing only Value still means resending the current
        /// ClientType and Name. The response is 200 on save, 400 when a field is blank, and 404
        /// when the id matches no database row, which includes the NonDeletable_ ids.
        /// </summary>
        [Route("Preferences/Edit")]
        [HttpPost()]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditClientAppPreference(HttpRequestMessage request)
        {
            HttpResponseMessage ret = null;

            ret = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (ret != null)
            {
                // return redirect
                return ret;
            }

            ret = WebApiHelper.RedirectNullContent(request);
            if (ret != null)
            {
                // return error: null posted data
                return ret;
            }


            // parse post file data into client app preferences
            NameValueCollection reqData = null;
            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";
            if (request.Content.IsFormData())
            {
                // parse as formData
                reqData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                reqData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                // try to parse as json
                reqData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }


            // post args (regardless of method)
            string id = WebApiHelper.GetValuesFromNvc(reqData, "Id").FirstOrDefault();
            string clientType = WebApiHelper.GetValuesFromNvc(reqData, "ClientType").FirstOrDefault();
            string name = WebApiHelper.GetValuesFromNvc(reqData, "Name").FirstOrDefault();
            string value = WebApiHelper.GetValuesFromNvc(reqData, "Value").FirstOrDefault();

            bool valid = true;

            if (string.IsNullOrWhiteSpace(id)
                || string.IsNullOrWhiteSpace(clientType)
                || string.IsNullOrWhiteSpace(name)
                || string.IsNullOrWhiteSpace(value))
            {
                valid = false;
            }



            // success starts equal to valid, so invalid input skips the database and lands in the
            // 400 branch. A missing row later sets success to false while valid stays true, which
            // selects the 404 branch.
            bool success = valid;

            if (valid == true)
            {
                using (ApplicationDbContext ctx = new ApplicationDbContext())
                {
                    // The id is matched as an exact string; unlike delete, no GUID parsing happens
                    // first.
                    ClientApplicationPreference pref = ctx.ClientApplicationPreferences.Where(a => a.Id == id).FirstOrDefault();

                    if (pref != null)
                    {
                        // The row was loaded by this context and is tracked, so setting its
                        // properties and calling SaveChanges is enough to update it.
                        pref.ClientType = clientType;
                        pref.Name = name;
                        pref.Value = value;

                        ctx.SaveChanges();
                    }
                    else
                    {
                        success = false;
                    }
                }
            }

            if (success == true)
            {
                UsageLogHelper.AddUsageLogEntry( "ClientApplicationPreference", "Edit", true, 2, User.Identity.GetUserId(), $"Added setting: Name={name}, Value={value}");

                ret = new HttpResponseMessage(HttpStatusCode.OK);
                ret.Content = new StringContent("ClientApplicationPreference edit successful", Encoding.UTF8);
            }
            else if (!valid)
            {
                ret = new HttpResponseMessage(HttpStatusCode.BadRequest);
                ret.Content = new StringContent("Invalid input");
            }
            else
            {
                ret = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return ret;
        }

        /// <summary>
        /// Deletes preferences by id for callers in Admin or SubAdmin, a wider role set than add
        /// and edit use. Accepts POST or DELETE with the same body formats. Several Id values may
        /// be sent in one request; for example, Id=a&amp;Id=b removes both rows in one SaveChanges.
        /// </summary>
        [Route("Preferences/Delete")]
        [HttpPost()]
        [HttpDelete()]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteClientAppPreference(HttpRequestMessage request)
        {
            HttpResponseMessage ret = null;

            var allowedRoles = new string[] { "Admin", "SubAdmin" };
            // The helper receives both role names; as with the single-role checks, a non-null
            // response ends the request here.
            ret = WebApiHelper.RedirectUnlessInAnyListedRole(User, allowedRoles);
            if (ret != null)
            {
                // return redirect
                return ret;
            }

            ret = WebApiHelper.RedirectNullContent(request);
            if (ret != null)
            {
                // return error: null posted data
                return ret;
            }


            // parse post file data into client app preferences
            NameValueCollection reqData = null;
            string contentType = request.Content.Headers.ContentType?.MediaType ?? "";
            if (request.Content.IsFormData())
            {
                // parse as formData
                reqData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                reqData = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentType == "application/json")
            {
                // try to parse as json
                reqData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }
            

            // delete client app preferences by id
            string[] ids = WebApiHelper.GetValuesFromNvc(reqData, "Id");

            bool success = true;
            bool valid = true;


            using (ApplicationDbContext ctx = new ApplicationDbContext())
            {
                List<ClientApplicationPreference> prefsToDelete = new List<ClientApplicationPreference>();

                // Each id must parse as a GUID before any lookup. Non-GUID ids such as
                // NonDeletable_0, and ids with no matching row, are skipped without error, so a
                // request naming only unknown ids still gets 200.
                foreach (string id in ids)
                {
                    Guid guidId;
                    // TryParse accepts several GUID layouts, such as with braces or without
                    // dashes, but the lookup below uses the original string. So an id sent in a
                    // layout other than the one stored by Guid.ToString() at add time may find no
                    // row.
                    if (Guid.TryParse(id, out guidId))
                    {
                        ClientApplicationPreference pref = ctx.ClientApplicationPreferences.Where(a => a.Id == id).FirstOrDefault();
                        if (pref != null)
                        {
                            prefsToDelete.Add(pref);
                        }
                    }
                }

                // All found rows are removed together and committed by one SaveChanges; an empty
                // list makes both calls no-ops.
                ctx.ClientApplicationPreferences.RemoveRange(prefsToDelete);
                ctx.SaveChanges();

                success = true;
            }

            if (success == true)
            {
                // The log entry records the caller's user id but no ids or counts of deleted rows.
                UsageLogHelper.AddUsageLogEntry( "ClientApplicationPreference", "Delete", true, 2, User.Identity.GetUserId());

                ret = new HttpResponseMessage(HttpStatusCode.OK);
                ret.Content = new StringContent("ClientApplicationPreference delete successful", Encoding.UTF8);
            }
            else if (!valid)
            {
                ret = new HttpResponseMessage(HttpStatusCode.BadRequest);
                ret.Content = new StringContent("Invalid input");
            }
            else
            {
                ret = new HttpResponseMessage(HttpStatusCode.NotFound);
            }

            return ret;
        }



        /// <summary>
        /// Reports the features the server offers, one row per feature with a Name, a readable
        /// Desc, an Available flag, and a Version that is filled only for LicensingMode. Values are
        /// read from Global.FlexLicManager and Global.OidcAuthOptions each time this runs.
        /// </summary>
        [Route("Functionality")]
        [HttpGet()]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetClientFunctionalityList(HttpRequestMessage request)
        {
            HttpResponseMessage ret = null;


            // determine what response type to respond with
            string retType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    retType = "application/json";
                }
            }
            
            // Rows are added positionally, so each Rows.Add argument list must follow the column
            // order Name, Desc, Available, Version.
            DataTable dtblSoftwareVersions = new DataTable("ArrayOfFunctionality");
            dtblSoftwareVersions.Columns.Add("Name", typeof(string));
            dtblSoftwareVersions.Columns.Add("Desc", typeof(string));
            dtblSoftwareVersions.Columns.Add("Available", typeof(bool));
            dtblSoftwareVersions.Columns.Add("Version", typeof(string));

            dtblSoftwareVersions.Rows.Add("CreateSession", "Start a collaboration session. If a running session already exists with this name then we can't join it.", Global.FlexLicManager.CanStartSingleUserSessions, null);
            dtblSoftwareVersions.Rows.Add("JoinSession", "Join an existing collaboration session if invited. If a running session does not already exist then start one.", Global.FlexLicManager.CanStartMultiUserSessions, null);
            dtblSoftwareVersions.Rows.Add("UploadComments", "Upload comments to a collaboration session.", Global.FlexLicManager.CanUseComments, null);
            dtblSoftwareVersions.Rows.Add("UseChecklists", "Create and populate checklist instances.", Global.FlexLicManager.CanUseChecklists, null);
            dtblSoftwareVersions.Rows.Add("Use360Viewer", "Upload, edit and download 360 viewer files.", Global.FlexLicManager.CanUse360Viewer, null);
            dtblSoftwareVersions.Rows.Add("UserBasedLicensing", "Client apps are licensed based on the user who signs in rather than the specific device that the app runs on.", Global.FlexLicManager.UserBasedLicensing, null);
            dtblSoftwareVersions.Rows.Add("JtFileInput", "Allows uploaded JT files to be processed.", Global.FlexLicManager.CanProcessJtInput, null);
            dtblSoftwareVersions.Rows.Add("JtFileOutput", "Allow JT files to be produced from an uploaded file.", Global.FlexLicManager.CanProduceJtOutput, null);


            // Derives LicensingMode from two flags. With 2021 mode off the result is 2020 whatever
            // the user-based flag says; with 2021 on and user-based off it is 2021; with both on
            // it is 2021Q3. The first branch repeats the initial default.
            bool licensingMode2021Enabled = Global.FlexLicManager.LicensingMode2021;
            bool userBasedEnabled = Global.FlexLicManager.UserBasedLicensing;
            string licensingMode = "2020";
            if (licensingMode2021Enabled == false)
            {
                licensingMode = "2020";
            }
            else if (licensingMode2021Enabled == true && userBasedEnabled == false)
            {
                licensingMode = "2021";
            }
            else if (licensingMode2021Enabled == true && userBasedEnabled == true)
            {
                licensingMode = "2021Q3";
            }
            // This row's Available is fixed at true, and its Version cell carries the mode string.
            dtblSoftwareVersions.Rows.Add("LicensingMode", "Client license features may be added and renamed. Clients may need to withhold functionaility based on version.", true, licensingMode);


            // Reuses the UserBasedLicensing flag, so this row is true exactly when the
            // UserBasedLicensing row above is true.
            dtblSoftwareVersions.Rows.Add("CanRetainUserBasedLicenses", "User is allowed to retain license feature checkouts. This allows the feature to be reserved for future use and used offline.", Global.FlexLicManager.UserBasedLicensing, null);


            // True when at least one OIDC option set is configured. The count includes providers
            // that the OidcProviders endpoint leaves out for lacking a usable client id.
            dtblSoftwareVersions.Rows.Add("OpenIDConnectSignIn", "User can provide an id token from a succesful OpenID Connect login to sign instead of username + password.", Global.OidcAuthOptions.Count > 0, null);

            
            // serialize result
            switch (retType)
            {
                case "application/json":
                    ret = WebApiHelper.DataTableToJsonResponse(dtblSoftwareVersions);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    ret = WebApiHelper.DataTableToMsExcelResponse(dtblSoftwareVersions);
                    break;
                case "text/csv":
                    ret = WebApiHelper.DataTableToCsvResponse(dtblSoftwareVersions);
                    break;
                // The default branch writes XML with Functionality as each row's element name.
                default:
                    ret = WebApiHelper.DataTableToXmlResponse(dtblSoftwareVersions, "Functionality");
                    break;
            }

            
            return ret;
        }



        /// <summary>
        /// Lists configured OpenID Connect providers with what a client needs to sign in itself:
        /// discovery endpoint, client id, scope, resource, and the remaining description properties
        /// as a nested table. HEAD requests get an empty 200 before any table is built.
        /// </summary>
        [Route("OidcProviders")]
        [HttpGet()]
        [HttpHead()]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetOidcProviderList(HttpRequestMessage request)
        {
            HttpResponseMessage ret = null;

            if (request.Method == HttpMethod.Head)
            {
                return new HttpResponseMessage(HttpStatusCode.OK);
            }


            // determine what response type to respond with
            string retType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    retType = "application/json";
                }
            }

            DataTable dtblOidcProviders = new DataTable("ArrayOfOidcProvider");
            dtblOidcProviders.Columns.Add("Name", typeof(string));
            dtblOidcProviders.Columns.Add("Description", typeof(string));
            // Properties holds a whole DataTable per provider, giving each provider row a nested
            // list of Name/Value pairs.
            dtblOidcProviders.Columns.Add("Properties", typeof(DataTable));

            dtblOidcProviders.Columns.Add("DiscoveryEndpoint", typeof(string));
            dtblOidcProviders.Columns.Add("ClientId", typeof(string));
            dtblOidcProviders.Columns.Add("Scope", typeof(string));
            dtblOidcProviders.Columns.Add("Resource", typeof(string));

            // Client properties
            DataTable dtblProperties = new DataTable("Property");
            dtblProperties.Columns.Add("Name", typeof(string));
            dtblProperties.Columns.Add("Value", typeof(string));


            foreach (var oidcOptions in Global.OidcAuthOptions)
            {
                // Clone copies only the schema, so each provider gets its own empty Property table
                // and no rows carry over between providers.
                DataTable dtblProviderProperties = dtblProperties.Clone();
                foreach (var prop in oidcOptions.Description.Properties)
                {
                    // continue inside this switch moves on to the next property of the enclosing
                    // foreach. AuthenticationType and Caption are left out because they already
                    // fill Name and Description.
                    switch (prop.Key)
                    {
                        case "AuthenticationType":
                        case "Caption":
                            // these already have special places in our table to be copied
                            continue;
                    }

                    // skip null values
                    if (prop.Value == null)
                    {
                        continue;
                    }

                    // Every other non-null value is stored as its ToString() text.
                    dtblProviderProperties.Rows.Add(prop.Key, prop.Value.ToString());
                }


                
                // get the metadata address from the configuration manager
                string discoveryEndpoint = null;
                // When a configuration manager is set, its MetadataAddress is used only if it is
                // the OpenIdConnectConfiguration ConfigurationManager type. Any other manager type
                // leaves the endpoint null, because the options' own MetadataAddress is used only
                // when no manager is set.
                if (oidcOptions.ConfigurationManager != null)
                {
                    if (oidcOptions.ConfigurationManager is Microsoft.IdentityModel.Protocols.ConfigurationManager<Microsoft.IdentityModel.Protocols.OpenIdConnect.OpenIdConnectConfiguration> configMgr)
                    {
                        discoveryEndpoint = configMgr.MetadataAddress;
                    }
                }
                // metadata address could be set directly if configuration manager was unavailable
                else if (discoveryEndpoint == null && oidcOptions.MetadataAddress != null)
                {
                    discoveryEndpoint = oidcOptions.MetadataAddress;
                }
                

                // if available search through the oidc provider configuration for the alternate public client id
                string clientId = null;
                // Finds the app setting OidcProvider<n>_ClientId whose value equals this
                // provider's ClientId, ignoring case, then reads the sibling setting
                // OidcProvider<n>_PublicClient_ClientId. For example, OidcProvider2_ClientId=abc
                // matching ClientId ABC captures 2; an unnumbered OidcProvider_ClientId captures
                // an empty index. The PublicClient keys themselves never fit the pattern, because
                // _ClientId must follow the digits directly.
                var rgxTvpSettingName = new System.Text.RegularExpressions.Regex("OidcProvider(\\d*)_ClientId");
                var matchingSettings = ConfigurationManager.AppSettings.AllKeys.Where(a => rgxTvpSettingName.IsMatch(a)).ToArray();
                foreach (var setting in matchingSettings)
                {
                    if (string.Compare(ConfigurationManager.AppSettings[setting], oidcOptions.ClientId, ignoreCase: true) == 0)
                    {
                        // this setting matches the clientId in the options
                        // use the index to get the alternate client id setting
                        string index = rgxTvpSettingName.Match(setting).Groups[1].Value;
                        clientId = ConfigurationManager.AppSettings.Get($"OidcProvider{index}_PublicClient_ClientId");
                        // The first matching setting wins. A missing PublicClient key leaves
                        // clientId null, which falls through to the fallback check below.
                        break;
                    }
                }


                // if client secret is absent assume this is already a public client
                if (string.IsNullOrWhiteSpace(clientId) && oidcOptions.ClientSecret == null)
                {
                    // Falls back to the provider's own ClientId only when the secret is null; an
                    // empty-string secret does not trigger this fallback.
                    clientId = oidcOptions.ClientId;
                }


                // add the provider if alternate public client id could be found
                // (otherwise the iFace client will fail when it tries to verify the id from the provider)
                if (!string.IsNullOrWhiteSpace(clientId))
                {
                    // A provider left without a client id is dropped entirely rather than listed
                    // with an empty field.
                    DataRow newOidcProvider = dtblOidcProviders.NewRow();
                    newOidcProvider["Name"] = oidcOptions.AuthenticationType;
                    newOidcProvider["Description"] = oidcOptions.Caption;
                    newOidcProvider["Properties"] = dtblProviderProperties;

                    newOidcProvider["DiscoveryEndpoint"] = discoveryEndpoint;
                    newOidcProvider["ClientId"] = clientId;
                    newOidcProvider["Scope"] = oidcOptions.Scope;
                    newOidcProvider["Resource"] = oidcOptions.Resource;

                    dtblOidcProviders.Rows.Add(newOidcProvider);
                }
            }


            // serialize result
            switch (retType)
            {
                case "application/json":
                    ret = WebApiHelper.DataTableToJsonResponse(dtblOidcProviders);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    ret = WebApiHelper.DataTableToMsExcelResponse(dtblOidcProviders);
                    break;
                case "text/csv":
                    ret = WebApiHelper.DataTableToCsvResponse(dtblOidcProviders);
                    break;
                default:
                    // The default branch writes XML with OidcProvider as each row's element name;
                    // how the nested Properties table is written is up to the helper.
                    ret = WebApiHelper.DataTableToXmlResponse(dtblOidcProviders, "OidcProvider");
                    break;
            }


            return ret;
        }



        /// <summary>
        /// Reports the build date and version of the web application and of a multi-user session
        /// executable, as rows with Name, Description, BuildDate and Version. The web application
        /// row comes from Global. The second row is read from two text files in the
        /// MultiUserSession folder under InstDir and is still added when neither file can be read,
        /// with null BuildDate and Version.
        /// </summary>
        [Route("ServerSoftware")]
        [HttpGet()]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetServerVersionList(HttpRequestMessage request)
        {
            HttpResponseMessage ret = null;


            // Determine what response type to respond with
            string retType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    retType = "application/json";
                }
            }

            var dtblSoftwareVersions = new DataTable("ArrayOfSoftware");
            dtblSoftwareVersions.Columns.Add("Name", typeof(string));
            dtblSoftwareVersions.Columns.Add("Description", typeof(string));
            dtblSoftwareVersions.Columns.Add("BuildDate", typeof(string));
            dtblSoftwareVersions.Columns.Add("Version", typeof(string));

            
            //// 
            //// ---- web server build date & version
            ////


            {
                var rowWebapp =  dtblSoftwareVersions.NewRow();
                rowWebapp["Name"] = "WebApplication";
                rowWebapp["Description"] = "TVP web application";
                // The R format writes RFC 1123 text ending in GMT without converting time zones,
                // so the value must already be UTC for that suffix to be right.
                rowWebapp["BuildDate"] = Global.BuildDateUtc.ToString("R");
                rowWebapp["Version"] = Global.BuildVersion.ToString();

                dtblSoftwareVersions.Rows.Add(rowWebapp);
            }


            //// 
            //// ---- other software build date & version
            ////


            {
                // Both text files below are read from this folder, built under the InstDir app
                // setting.
                string instdir = Path.Combine(ConfigurationManager.AppSettings["InstDir"], "TPM", "Utilities", "MultiUserSession");

                string strBuildDate = null;
                {

                    const string BUILD_DATE_FILENAME = "BuildDate.txt";

                    // Any failure opening or parsing the file, such as a missing file, is
                    // swallowed and leaves strBuildDate null.
                    try
                    {
                        DateTime fileDate = default;
                        // FileShare.ReadWrite lets the file be opened even while another process
                        // holds it open for writing.
                        using (var fs = new FileStream(Path.Combine(instdir, BUILD_DATE_FILENAME), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var sr = new StreamReader(fs))
                        {
                            // parse build date as a date or datetime
                            string strBuildTime = sr.ReadLine();
                            // Only the first line is read, then trimmed. An empty file makes
                            // ReadLine return null, which DateTime.TryParse rejects, so the
                            // fallback parser is tried.
                            if (!string.IsNullOrEmpty(strBuildTime))
                            {
                                strBuildTime = strBuildTime.Trim();
                            }

                            // attempt to parse
                            if (!DateTime.TryParse(strBuildTime, out fileDate))
                            {
                                // moving away from relying on .NET Framework DateTime.TryParse since different build environments have different requirements.
                                if (LicensingHelper.ParseDateTimeStringUnknownCulture(strBuildTime, out fileDate, out CultureInfo cultureUsed) == false)
                                {
                                    // DateTime.TryParse with the current culture is tried first,
                                    // then the licensing helper's unknown-culture parser; if both
                                    // fail, MinValue marks the date as unknown.
                                    fileDate = DateTime.MinValue;
                                }
                            }
                        }

                        
                        // The MinValue marker keeps strBuildDate null. Any other parsed value is
                        // formatted as-is, with GMT appended by the R pattern and no zone
                        // conversion.
                        if (fileDate != DateTime.MinValue)
                        {
                            strBuildDate = fileDate.ToString("R");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }


                {
                    const string VERSION_NUMBER_FILENAME = "VersionNumber.txt";

                    string buildVersion = null;
                    try
                    {
                        // The version is the file's first line exactly, neither trimmed nor
                        // validated; a missing or unreadable file leaves it null.
                        using (var fs = new FileStream(Path.Combine(instdir, VERSION_NUMBER_FILENAME), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var sr = new StreamReader(fs))
                        {
                            buildVersion = sr.ReadLine();
                        }
                    }
                    catch (Exception)
                    {
                    }


                    // This row is added whether or not either file was read, so clients can see an
                    // XRServer entry whose fields are null.
                    var rowXrServer = dtblSoftwareVersions.NewRow();
                    rowXrServer["Name"] = "XRServer";
                    rowXrServer["Description"] = "Multi user session executable";
                    rowXrServer["BuildDate"] = strBuildDate;
                    rowXrServer["Version"] = buildVersion;

                    dtblSoftwareVersions.Rows.Add(rowXrServer);
                }
            }


            // serialize result
            switch (retType)
            {
                case "application/json":
                    ret = WebApiHelper.DataTableToJsonResponse(dtblSoftwareVersions);
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    ret = WebApiHelper.DataTableToMsExcelResponse(dtblSoftwareVersions);
                    break;
                case "text/csv":
                    ret = WebApiHelper.DataTableToCsvResponse(dtblSoftwareVersions);
                    break;
                default:
                    ret = WebApiHelper.DataTableToXmlResponse(dtblSoftwareVersions, "Software");
                    break;
            }


            return ret;
        }


        /// <summary>
        /// Returns the WebRTC signalling server and STUN server URIs from app settings to signed-in
        /// callers, as XML whatever the Accept header says. The anonymous-user check returns its
        /// own response when it produces one.
        /// </summary>
        [Route("WebRTC")]
        [HttpGet()]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetWebRtcInfo(HttpRequestMessage request)
        {
            HttpResponseMessage ret = null;

            ret = WebApiHelper.RedirectAnonymousUsers(User);
            if (ret != null)
            {
                return ret;
            }


            string strWebRtcSignallingServerUri = ConfigurationManager.AppSettings["WebRtcSignallingServerUri"];
            string strStunServerUri = ConfigurationManager.AppSettings["StunServerUri"];


            // Empty and whitespace-only settings are set to null, so an absent key and a key set
            // to an empty string reach the XML helper the same way.
            if (string.IsNullOrWhiteSpace(strWebRtcSignallingServerUri))
            {
                strWebRtcSignallingServerUri = null;
            }
            if (string.IsNullOrWhiteSpace(strStunServerUri))
            {
                strStunServerUri = null;
            }


            XmlDocument doc = new XmlDocument();
            XmlElement rootElement = XmlHelper.CreateElement(doc, "URIs", null);
            doc.AppendChild(rootElement);

            XmlHelper.CreateAndAddChildElement(doc, rootElement, "WebRtcSignallingServerUri", strWebRtcSignallingServerUri);
            XmlHelper.CreateAndAddChildElement(doc, rootElement, "StunServerUri", strStunServerUri);



            string xmlstr = XmlHelper.WriteXmlToString(doc, Encoding.UTF8);

            ret = new HttpResponseMessage(HttpStatusCode.OK);
            // StringContent given only an encoding sets the Content-Type to text/plain with a
            // utf-8 charset, whereas the preference endpoints label their XML as application/xml.
            ret.Content = new StringContent(xmlstr, Encoding.UTF8);

            return ret;
        }
    }
}
