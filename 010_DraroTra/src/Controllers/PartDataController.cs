/*
 * Returns part data for an integer id as UTF-8 XML: GetXmlDataFromDatabase builds the document,
 * XmlHelper serialises it, and a null document becomes a 404.
 */
using System.Net;
using System.Net.Http;
using System.Web.Cors;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Web API controller that returns part data as XML.
    /// </summary>
    public class PartDataController : ApiController
    {
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage Get(int id)
        {
            GetXmlDataFromDatabase d3iDB = new GetXmlDataFromDatabase(System.Text.Encoding.UTF8);
            var xmlDocument = d3iDB.GetWebDataForPart(id);

            if (xmlDocument == null) // could not find
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound); // not found
            }

            string xmlString = XmlHelper.WriteXmlToString(xmlDocument, System.Text.Encoding.UTF8);
            // The serialiser and the content both use UTF-8, so the bytes sent match the charset
            // named in the application/xml Content-Type.
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(xmlString, System.Text.Encoding.UTF8, "application/xml")
            };
            return response;
        }
    }        
}
