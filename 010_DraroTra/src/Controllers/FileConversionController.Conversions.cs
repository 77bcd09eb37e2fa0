/*
 * Serves admin-only HTTP endpoints that list, create and edit theorem conversions, each an
 * Input/Output pair linked to CDs through join rows. Every action first asks WebApiHelper for a
 * role-based response and returns it when one comes back. The write actions then check for a
 * request body and turn form, multipart or JSON bodies into one name/value collection. The read
 * action builds a DataTable with a nested CD table per conversion and serializes it as JSON or XML
 * according to the Accept header. The writes go through ApplicationDbContext and record a usage
 * log entry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic;
using System.Web.Http;
using System.Web.Http.Cors;

namespace DraroTra.Controllers
{
    public partial class FileConversionController : ApiController
    {

        #region Conversions

        /// <summary>
        /// GET Conversions returns every conversion, ordered by Input, then Output, then Id. Each
        /// one lists the CDs linked to it and whether each CD is marked preferred for that
        /// conversion.
        /// </summary>
        [HttpGet]
        [Route("Conversions")]

        [EnableCors(origins: "*",
            headers: "*",
            methods: "*",
            exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnAllTheoremConversionData(HttpRequestMessage request)
        {
            HttpResponseMessage content = null;

            // A non-null response from the role check is returned as is, before anything is read
            // from the database.
            content = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (content != null)
                return content;
            

            string preferedformat = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    preferedformat = "application/json";
            }


            // The table name and columns give the serialized shape. ProvidedByCDs holds a whole
            // DataTable per row, which nests a list of CDs inside each conversion.
            DataTable tblUsageEntries = new DataTable("ArrayOfConversion");
            tblUsageEntries.Columns.Add("Id", typeof(string));
            tblUsageEntries.Columns.Add("Name", typeof(string));
            tblUsageEntries.Columns.Add("Input", typeof(string));
            tblUsageEntries.Columns.Add("Output", typeof(string));
            tblUsageEntries.Columns.Add("ProvidedByCDs", typeof(DataTable));

            using (var context = new ApplicationDbContext())
            {
                // Only the ordered ids are fetched here. Each conversion is then loaded by id
                // inside the loop, one query per conversion.
                var convIds = context.TheoremConversions
                            .OrderBy(a => a.Input)
                            .ThenBy(a => a.Output)
                            .ThenBy(a => a.Id)
                            .Select(a => a.Id)
                            .ToList();
                foreach (var convId in convIds)
                {
                    var conv = context.TheoremConversions.Where(a => a.Id == convId).FirstOrDefault();

                    DataRow row = tblUsageEntries.Rows.Add();

                    row["Id"] = conv.Id;
                    row["Name"] = conv.Name;
                    row["Input"] = conv.Input;
                    row["Output"] = conv.Output;

                    // A fresh "CD" table is made per conversion, so each row owns its own nested
                    // list. When no CD is linked, the table stays empty and is still stored.
                    DataTable tblCDSrcConvInfo = new DataTable("CD");
                    tblCDSrcConvInfo.Columns.Add("Id", typeof(string));
                    tblCDSrcConvInfo.Columns.Add("Name", typeof(string));
                    tblCDSrcConvInfo.Columns.Add("ReleaseDate", typeof(DateTime));
                    tblCDSrcConvInfo.Columns.Add("Prefered", typeof(bool));

                    // This query selects the join rows for this conversion; it is built here and
                    // only runs when cdIds is materialized.
                    var cdConvs = context.TheoremCdConversions.Where(cc => cc.TheoremConversionId == convId);
                    //Array with all the CDs involved in this conversion
                    var cdIds = cdConvs
                                .SelectMany(cc => context.TheoremCds.Where(c => c.Id == cc.TheoremCdId)
                                                .OrderBy(c => c.ReleaseDate)
                                                .ThenBy(c => c.Name))
                                .Select(c => c.Id)
                                .ToList();
                    foreach (var cdId in cdIds)
                    {
                        var cd = context.TheoremCds.Where(a => a.Id == cdId).FirstOrDefault();
                        // True when a TheoremConversionCdPreferences row exists for this exact
                        // conversion and CD pair; otherwise false.
                        var cdprefered = context.TheoremConversionCdPreferences.Where(pc => pc.TheoremConversionId == convId && pc.TheoremCdId == cd.Id).Any();

                        DataRow rowCDSrc = tblCDSrcConvInfo.Rows.Add();

                        rowCDSrc["Id"] = cd.Id;
                        rowCDSrc["Name"] = cd.Name;
                        rowCDSrc["ReleaseDate"] = cd.ReleaseDate;
                        rowCDSrc["Prefered"] = cdprefered;

                        // AcceptChanges sets the row state to Unchanged, as is done for the outer
                        // row after its nested table is attached.
                        rowCDSrc.AcceptChanges();
                    }

                    
                    row["ProvidedByCDs"] = tblCDSrcConvInfo;

                    row.AcceptChanges();

                }
            }
               
    

            // preferedformat only ever holds one of two values, so Contains works as an equality
            // check here.
            if (preferedformat.Contains("application/json"))
            {
                var jsonStr = JsonHelper.SerializeDataTableAsJsonString(tblUsageEntries, false, true, false, true);
                // Both branches answer 200 with a UTF-8 string body whose content type matches the
                // chosen format.
                content = new HttpResponseMessage(HttpStatusCode.OK);
                content.Content = new StringContent(jsonStr, Encoding.UTF8, "application/json");
            }
            else
            {
                var xmlOutput1 = XmlHelper.SerializeDataTableAsXmlDocument(tblUsageEntries, "Conversion", true);
                var xmlOutput2 = XmlHelper.WriteXmlToString(xmlOutput1, Encoding.UTF8);
                content = new HttpResponseMessage(HttpStatusCode.OK);
                content.Content = new StringContent(xmlOutput2, Encoding.UTF8, "application/xml");
            }


            return content;
        }


        /// <summary>
        /// POST Conversions/New creates a conversion from Input and Output and links it to the CD
        /// ids sent as ProvidedByCDs. Nothing is created when a conversion with the same pair,
        /// compared case-insensitively, already exists.
        /// </summary>
        [HttpPost]
        [Route("Conversions/New")]

        [EnableCors(origins: "*",
            headers: "*",
            methods: "*",
            exposedHeaders: "ETag")]
        public HttpResponseMessage AddNewConversion(HttpRequestMessage request)
        {
            HttpResponseMessage content = null;

            content = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (content != null)
                return content;


            // A non-null response from this check is returned before request.Content is read
            // below.
            content = WebApiHelper.RedirectNullContent(request);
            if (content != null)
                return content;

            var contenttype = request.Content.Headers.ContentType;
            // mimetype becomes "" when no Content-Type or media type is sent, so only the form and
            // multipart checks can match.
            var mimetype = (contenttype != null && contenttype.MediaType != null) ? contenttype.MediaType : "";

            // If no branch matches, nvc stays null and is passed to GetValuesFromNvc as is.
            System.Collections.Specialized.NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mimetype == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }


            // Only the first value of Input and of Output is used. ProvidedByCDs keeps all of its
            // values, one per CD id to link.
            string input = WebApiHelper.GetValuesFromNvc(nvc, "Input").FirstOrDefault();
            string output = WebApiHelper.GetValuesFromNvc(nvc, "Output").FirstOrDefault();
            string[] providedbyCds = WebApiHelper.GetValuesFromNvc(nvc, "ProvidedByCDs");

            // The name is built from the raw values: "docx" and "pdf" give "docx_pdf". A null part
            // is formatted as empty, giving "_pdf".
            string name = $"{input}_{output}";

            using (var context = new ApplicationDbContext())
            {
                // Both sides are lowercased, so an existing "DOCX"/"PDF" conversion blocks a new
                // "docx"/"pdf". A newly stored row keeps the case that was sent.
                var conv = context.TheoremConversions.Where(a => a.Input.ToLower() == input.ToLower() && a.Output.ToLower() == output.ToLower()).FirstOrDefault();
                if (conv == null)
                {
                    conv = new TheoremConversion();
                    // Ids are new GUID strings made here, not generated by the database.
                    conv.Id = Guid.NewGuid().ToString();
                    conv.Name = name;
                    conv.Input = input;
                    conv.Output = output;

                    context.TheoremConversions.Add(conv);

                    // This save puts the conversion row in the database before the join rows that
                    // carry its Id are added.
                    context.SaveChanges();

                    foreach (var cdId in providedbyCds)
                    {
                        // Each new link is saved right away, so a CD id sent twice is added only
                        // once. On the second pass the lookup finds the row saved by the first.
                        var cdConv = context.TheoremCdConversions.Where(a => a.TheoremConversionId == conv.Id && a.TheoremCdId == cdId).FirstOrDefault();
                        if (cdConv == null)
                        {
                            cdConv = new TheoremCdConversion();
                            cdConv.TheoremCdId = cdId;
                            cdConv.TheoremConversionId = conv.Id;
                            context.TheoremCdConversions.Add(cdConv);

                            context.SaveChanges();
                        }
                    }

                    /**
                     * Add a entry to 'UsageLogEntries'
                     */
                    var logmessage = $"User {User.Identity.GetUserId()} created conversion '{name}'";
                    // The log entry is written only on the create path. The "already exists"
                    // branch returns without logging.
                    UsageLogHelper.AddUsageLogEntry("SettingsChange", "NewConversion", true, (byte)LogSeverity.Info, User.Identity.GetUserId(), logmessage);


                }
                else
                {
                    // An existing pair still answers 200 and differs from success only in the body
                    // text. No CD links are changed in this case.
                    content = new HttpResponseMessage(HttpStatusCode.OK);
                    content.Content = new StringContent("Conversion already exists", Encoding.UTF8);
                    return content;
                }
            }

            content = new HttpResponseMessage(HttpStatusCode.OK);
            content.Content = new StringContent("Conversion successfully Created", Encoding.UTF8);
            return content;
        }

        /// <summary>
        /// POST Conversions/Edit finds a conversion by Id and rewrites its Input, Output and
        /// derived Name. It then makes the CD links match ProvidedByCDs, adding missing links and
        /// removing those not in the list.
        /// </summary>
        [HttpPost]
        [Route("Conversions/Edit")]

        [EnableCors(origins: "*",
            headers: "*",
            methods: "*",
            exposedHeaders: "ETag")]
        public HttpResponseMessage EditTheoremConversionData(HttpRequestMessage request)
        {
            HttpResponseMessage content = null;

            content = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (content != null)
                return content;

            content = WebApiHelper.RedirectNullContent(request);
            if (content != null)
                return content;


            var contenttype = request.Content.Headers.ContentType;
            var mimetype = (contenttype != null && contenttype.MediaType != null) ? contenttype.MediaType : "";

            System.Collections.Specialized.NameValueCollection nvc = null;
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (mimetype == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            // Id selects the row to change. Input and Output are taken as sent and are not
            // compared against other conversions.
            string convId = WebApiHelper.GetValuesFromNvc(nvc, "Id").FirstOrDefault();
            string input = WebApiHelper.GetValuesFromNvc(nvc, "Input").FirstOrDefault();
            string output = WebApiHelper.GetValuesFromNvc(nvc, "Output").FirstOrDefault();
            string[] providedbyCds = WebApiHelper.GetValuesFromNvc(nvc, "ProvidedByCDs");

            using (var context = new ApplicationDbContext())
            {
                var name = $"{input}_{output}";
                var conv = context.TheoremConversions.Where(a => a.Id == convId).FirstOrDefault();
                // When no conversion has this Id, nothing is changed or logged, and the same 200
                // message below is still returned.
                if (conv != null)
                {
                    // These tracked changes are stored by the first SaveChanges that runs after
                    // this point. That may be inside the loop, when a new link gets added.
                    conv.Name = name;
                    conv.Input = input;
                    conv.Output = output;

                    foreach (var cdId in providedbyCds)
                    {
                        // Existing links are kept and new ones are saved one at a time. For
                        // example, stored links {A,B} and a request for {B,C} add C here.
                        var cdConv = context.TheoremCdConversions.Where(a => a.TheoremConversionId == convId && a.TheoremCdId == cdId).FirstOrDefault();
                        if (cdConv == null)
                        {
                            cdConv = new TheoremCdConversion();
                            cdConv.TheoremCdId = cdId;
                            cdConv.TheoremConversionId = convId;
                            context.TheoremCdConversions.Add(cdConv);

                            context.SaveChanges();
                        }
                    }

                    //Remove old CdConversion entries that are not needed anymore
                    var oldCdConvs = context.TheoremCdConversions.Where(a => a.TheoremConversionId == conv.Id);
                    // Continuing the example, A is not in the list and is removed, leaving {B,C}.
                    // Contains on the string array is an exact, case-sensitive match.
                    foreach (var oldcd in oldCdConvs)
                    {
                        if (!providedbyCds.Contains(oldcd.TheoremCdId))
                        {
                            //'old Cd' is not anymore associated with this conversion -> delete CdConv entry
                            context.TheoremCdConversions.Remove(oldcd);
                        }
                    }
                    // This one SaveChanges commits every removal. When no link was added, it also
                    // stores the Input, Output and Name changes.
                    context.SaveChanges();

                   

                    /**
                     * Add a entry to 'UsageLogEntries'
                     */
                    var logmessage = $"User {User.Identity.GetUserId()} edited conversion '{name}'";
                    UsageLogHelper.AddUsageLogEntry("SettingsChange", "EditConversion", true, (byte)LogSeverity.Info, User.Identity.GetUserId(), logmessage);

                }
            }

            content = new HttpResponseMessage(HttpStatusCode.OK);
            content.Content = new StringContent("CD successfully updated", Encoding.UTF8);
            return content;
        }

        #endregion
    }
}
