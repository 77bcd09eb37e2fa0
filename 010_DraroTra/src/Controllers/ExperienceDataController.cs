/*
 * Two GET endpoints return production-layout component data as XML or JSON. The first returns
 * counts for all components; the second returns usage for one component named in the URL. Each
 * picks the format from the Accept header, reads a DataTable through ExperienceDataHelper inside
 * its own ApplicationDbContext, and then hands the table to WebApiHelper for serialization. The
 * two action methods share no state and can be called in any order.
 */
#region Using Directives

using System;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Script.Serialization;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using Newtonsoft.Json;
using DraroTra;
using DraroTra.EFContext.Application;
using DraroTra.Logic;

#endregion

namespace DraroTra.Controllers
{
    /// <summary>
    /// Combined with each action's Route, this gives the paths
    /// ExperienceData/ProductionLayout/Component and
    /// ExperienceData/ProductionLayout/Component/{name}.
    /// </summary>
    [RoutePrefix("ExperienceData")]
   
    public class ExperienceDataController : ApiController
    {

        [HttpGet]
        [Route("ProductionLayout/Component")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetProductionLayoutComponentCounts(HttpRequestMessage request)
        {
            // Default response format
            string outputFormat = "application/xml";

            // Check if the Accept header exists
            if (request.Headers.Accept != null)
            {
                // Check if the request prefers JSON
                bool prefersJson = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();

                // Proceed with JSON logic if prefersJson is true
                if (prefersJson)
                {
                    outputFormat = "application/json";
                }
            }

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            DataTable dt = null;

            // The DataTable is an in-memory copy, so it stays usable after the context is disposed
            // at the end of this block.
            using (var context = new ApplicationDbContext())
            {
                dt = ExperienceDataHelper.GetLayoutComponentCounts(context);

            }


            if (outputFormat.Contains("application/json"))
            {
               
                 return WebApiHelper.DataTableToJsonResponse(dt, false, 0, true); 
           }
            else
            {
                // The table name is set only on the XML path, where "Component" is passed for each
                // row. The JSON path leaves the table name unchanged.
                dt.TableName = $"ArrayOfComponent";

                return WebApiHelper.DataTableToXmlResponse(dt, "Component", true, false, 0);
            }


        }

        [HttpGet]
        [Route("ProductionLayout/Component/{name}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetProductionLayoutComponentCounts(HttpRequestMessage request, string name)
        {
            // Default response format
            string outputFormat = "application/xml";

            // Check if the Accept header exists
            if (request.Headers.Accept != null)
            {
                // Check if the request prefers JSON
                bool prefersJson = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();

                // Proceed with JSON logic if prefersJson is true
                if (prefersJson)
                {
                    outputFormat = "application/json";
                }
            }

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            DataTable dt = null;

            using (var context = new ApplicationDbContext())
            {
                // The {name} route segment is passed to the helper as it arrives.
                dt = ExperienceDataHelper.GetLayoutComponentUsage(context, name);

            }


            if (outputFormat.Contains("application/json"))
            {
                return WebApiHelper.DataTableToJsonResponse(dt, false, 0, true);
            }
            else
            { 
                // This mirrors the first action's XML path but uses "Experience" for rows.
                dt.TableName = $"ArrayOfExperience";

                return WebApiHelper.DataTableToXmlResponse(dt, "Experience", true, false, 0);
            }


        }



    }
}
