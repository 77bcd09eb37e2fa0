using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Controllers;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;

using TpmLib;
using TpmLib.TpmFileConversion;

using DraroTra.EFContext.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.TpmFileConversion;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class FileConversionController : ApiController
    {

        #region File Conversion Controller GETs

        #region Cds Get Operations

        // GET: FileConversion/Cds/ProvideConv/{Id}
        [Route("Cds/ProvideConv/{Id}")]
        [HttpGet]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnCDsProvidingSpecifiedConversion(string Id, HttpRequestMessage request)
        {
            // The Admin check runs before any database work, so a caller outside the role gets
            // only the response built by RedirectUnlessInRole.
            HttpResponseMessage response = null;

            // Check that the user accessing the API's Get action is in the role (ie. Admin) required
            response = WebApiHelper.RedirectUnlessInRole(this.User, "Admin");
            if (response != null)
                return response;

            // Determine if the user requesting the content has the “application/json” in 
            // their “Accepts” header. If in their accepts header then return json otherwise return xml.
            // 
            string mediaFileType = "application/xml";
            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                    mediaFileType = "application/json";
            }

            // Get a new empty data table
            //
            DataTable dt = new DataTable("ArrayOfCD");
            // The column names and types set the field names the JSON and XML serializers write,
            // so renaming one changes the response format seen by callers.
            dt.Columns.Add("Id", typeof(String));
            dt.Columns.Add("Name", typeof(String));
            dt.Columns.Add("InstallationPath", typeof(String));
            dt.Columns.Add("ReleaseDate", typeof(DateTime));
            // This column holds a nested DataTable per row, so each CD carries its full list of
            // conversions, not just the one asked for.
            dt.Columns.Add("ProvidesConversions", typeof(DataTable));

            // The context stays open until both loops finish, because the conversion query for
            // each CD is only executed when the inner foreach enumerates it.
            using (var context = new ApplicationDbContext())
            {
                // LINQ query for getting the specific TheoremConversion and subsequently CDs that provide 
                // the particular conversion to produce the data in the DataTable 
                //
                var cdIds = context.TheoremConversions
                        .Where(a => a.Id == Id)
                        .SelectMany(conv => context.TheoremCdConversions
                            .Where(cc => cc.TheoremConversionId == conv.Id), (conv, cc) => new { conv, cc })
                        .SelectMany(h => context.TheoremCds
                            .Where(cd => cd.Id == h.cc.TheoremCdId)
                            .OrderBy(a => a.ReleaseDate)
                            .ThenBy(a => a.Name), (h, cd) => cd.Id)
                        .ToList();

                // Each id is loaded again by its own query, so the rows keep the release-date
                // order of cdIds; a CD deleted between the two queries comes back null here.
                foreach (var cdId in cdIds)
                {
                    // Get the specific TheoremCd
                    //
                    var cd = context.TheoremCds
                                            .Where(a => a.Id == cdId).FirstOrDefault();

                    // Create a new row for the TheoremCd
                    //
                    DataRow cdData = dt.Rows.Add();
                    // Fill in the row with the CD identifiers
                    cdData["Id"] = cd.Id;
                    cdData["Name"] = cd.Name;
                    cdData["InstallationPath"] = cd.InstallationPath;
                    cdData["ReleaseDate"] = cd.ReleaseDate;

                    // Create a new DataTable for the TheoremConversions
                    //
                    DataTable dtConv = new DataTable("Conversion");
                    // Every CD gets its own table, also named "Conversion", so each nested list is
                    // separate from the others.
                    dtConv.Columns.Add("Id", typeof(String));
                    dtConv.Columns.Add("Input", typeof(String));
                    dtConv.Columns.Add("Output", typeof(String));

                    // Obtain TheoremConversions for the TheoremCd utilizing TheoremCdConversion table
                    //
                    // Get TheoremCdConversion objects for query of TheoremConversions
                    var cdConvs = context.TheoremCdConversions
                        .Where(cc => cc.TheoremCdId == cd.Id);
                    // Query TheoremConversions
                    var convs = cdConvs
                        .SelectMany(cc => context.TheoremConversions
                            .Where(c => c.Id == cc.TheoremConversionId)
                            .OrderBy(c => c.Input)
                            .ThenBy(c => c.Output), (cc, c) => c);

                    // Each CD's conversions are sorted by Input then Output, so they come out the
                    // same way on every call.
                    foreach (var conv in convs)
                    {
                        // Add conversion data to the DataTable of Conversion
                        DataRow convData = dtConv.Rows.Add();
                        // Set the conversion attribute data
                        convData["Id"] = conv.Id;
                        convData["Input"] = conv.Input;
                        convData["Output"] = conv.Output;
                        // Trigger the AcceptChanges to set the RowState of the object for it to be included 
                        // when using methods that use the row state of the data table when processing its data
                        convData.AcceptChanges();
                    }
                    // Set the CD's conversions as a DataTable within this row's data table as the 
                    // value of the column ProvidesConversions
                    cdData["ProvidesConversions"] = dtConv;
                    // Trigger the AcceptChanges to set the RowState of the object for it to be included 
                    // when using methods that use the row state of the data table when processing its data
                    cdData.AcceptChanges();
                }
            }

            // Check the media (file) type to determine whether it should be sent as JSON or XML
            if (mediaFileType.Contains("application/json"))
            {
                // The boolean flags are passed as JsonHelper expects them; their order must match
                // that helper's parameters.
                string responseData = JsonHelper.SerializeDataTableAsJsonString(dt, false, true, false, true);
                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new StringContent(responseData, Encoding.UTF8, "application/json");
            }
            else
            {
                // "CD" is passed as the element name for each row, so every CD appears as a CD
                // element inside ArrayOfCD.
                string responseData = XmlHelper.WriteXmlToString(
                                        XmlHelper.SerializeDataTableAsXmlDocument(dt, "CD", true), Encoding.UTF8);
                response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
                response.Content = new StringContent(responseData, Encoding.UTF8, "application/xml");
            }

            // An unknown Id or a conversion that no CD provides still gives 200 OK, with an empty
            // table.
            return response;
        }

        #endregion

        #endregion
    }
}
