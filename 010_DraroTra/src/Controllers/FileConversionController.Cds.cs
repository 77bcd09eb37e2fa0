/*
 * Serves a GET endpoint, gated on the Admin role, that lists every CD record ordered by release
 * date then name, each carrying the conversions linked to it through the CD-to-conversion join
 * set. The method checks the role first and picks JSON or XML from the Accept header. It then
 * fills a DataTable whose ProvidesConversions column holds one child DataTable per CD row, and
 * passes the whole table to a JSON or XML serializer helper. The database context stays open only
 * while the tables are being filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Data;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Net.Http.Headers;

using DraroTra.Logic;

using DraroTra.EFModels.TpmFileConversion;
using DraroTra.EFContext.Application;

namespace DraroTra.Controllers;


public partial class FileConversionController : ApiController
{
    [HttpGet]
    [Route("Cds")]
    [EnableCors(origins: "*", headers: "*", methods: "*",
        exposedHeaders: "ETag")]
    // /FileConversion/CDs
    // Get all the CDs for a functionality and all the Conversions they support
    public HttpResponseMessage ReturnAllTheoremCdData(HttpRequestMessage request)
    {
        HttpResponseMessage? unauthorizedResult = null;

        // if wrong role in role claim or wrong permission in permission claim, 
        // redirect to unauthorized error page
        unauthorizedResult = WebApiHelper.RedirectUnlessInRole(
                            User, "Admin"
                            );

        // A non-null result means the role check failed, and returning it here skips every
        // database query for that caller.
        if (unauthorizedResult != null)
        {
            return unauthorizedResult;
        }

        string reqFormat = "application/xml";
        if (request.Headers.Accept != null)
        {
            if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
            {
                reqFormat = "application/json";
            }
        }

        // Create the DataTable for the data you want to return
        DataTable dataTable = new DataTable("ArrayOfCD");
        dataTable.Columns.Add("Id", typeof(string));
        dataTable.Columns.Add("Name", typeof(string));
        dataTable.Columns.Add("InstallationPath", typeof(string));
        dataTable.Columns.Add("ReleaseDate", typeof(DateTime));
        // Each CD row stores a whole child DataTable in this column, which is how the conversions
        // nest under their CD in the serialized output.
        dataTable.Columns.Add("ProvidesConversions", typeof(DataTable));


        // add rows of return data to the table
        using (ApplicationDbContext context = new())
        {
            // Only the ordered ids are read here, and the spread fully materializes them before
            // the loop reloads each CD by id. For example, three CDs lead to three CD lookups plus
            // three conversion queries.
            List<string> dataList = [.. context.TheoremCds.OrderBy(a => a.ReleaseDate).ThenBy(a => a.Name).Select(a => a.Id)];

            foreach (string cdId in dataList)
            {
                // you need this because context query can't be evaluated in this context
                var cd = context.TheoremCds.Where(a => a.Id == cdId).FirstOrDefault();

                // add all other rows of data to the DataTableArray
                DataRow cdRow = dataTable.Rows.Add();
                cdRow["Id"] = cd.Id;
                cdRow["Name"] = cd.Name;
                cdRow["InstallationPath"] = cd.InstallationPath;
                cdRow["ReleaseDate"] = cd.ReleaseDate;

                DataTable convertsDataTable = new("Conversion");
                convertsDataTable.Columns.Add("Id", typeof(string));
                convertsDataTable.Columns.Add("Input", typeof(string));
                convertsDataTable.Columns.Add("Output", typeof(string));
                // SelectMany with the (cc, c) => c selector yields the conversion records
                // themselves rather than the join rows. The Input/Output ordering sits inside each
                // join row's subquery, so the final order follows the join rows.
                foreach (var conversion in
                    context.TheoremCdConversions.Where(cc => cc.TheoremCdId == cd.Id)
                    .SelectMany(cc => context.TheoremConversions
                    .Where(c => c.Id == cc.TheoremConversionId)
                    .OrderBy(c => c.Input)
                    .ThenBy(c => c.Output), (cc, c) => c)
                    )

                {
                    DataRow converstionRow = convertsDataTable.Rows.Add();
                    converstionRow["Id"] = conversion.Id;
                    converstionRow["Input"] = conversion.Input;
                    converstionRow["Output"] = conversion.Output;
                    converstionRow.AcceptChanges();
                }

                cdRow["ProvidesConversions"] = convertsDataTable;
                cdRow.AcceptChanges();
            }
        }

        // reqFormat only ever holds one of two literals, so Contains here acts as an equality
        // test.
        if (reqFormat.Contains("application/json"))
        {
            string json = JsonHelper.SerializeDataTableAsJsonString(dataTable, false, true, false, true);
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json")
            };
        }
        else
        {
            // to string
            string xml = XmlHelper.WriteXmlToString(XmlHelper.SerializeDataTableAsXmlDocument(dataTable, "CD", true), System.Text.Encoding.UTF8);

            // Both branches answer 200 with a UTF-8 string body, including when there are no CD
            // rows.
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(xml, System.Text.Encoding.UTF8, "application/xml")
            };

        }
    }
}
