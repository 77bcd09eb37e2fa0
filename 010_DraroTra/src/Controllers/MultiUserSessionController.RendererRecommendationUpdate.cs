/*
 * Admin endpoint that replaces or extends the renderer recommendations of a live multi-user
 * session. The POST handler accepts URL-encoded form, multipart or JSON bodies and turns each into
 * a NameValueCollection. It reads the RemoveExisting flag and the recommendation entries from that
 * collection, then hands them to RendererRecommendationHelper together with the session's
 * InstanceId. The two private helpers read a three-component vector from the same kind of
 * collection, either as one "x,y,z" value or as separate X, Y and Z values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;

using DraroTra.Models;
using DraroTra.Models.SimpleJson;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Entities;
using DraroTra.EFModels.MultiUserSession;
using DraroTra.EFModels.Renderer;
using DraroTra.Logic;

using System.Web.Http.Cors;
using System.Security.Cryptography;
using Microsoft.AspNet.Identity;
using System.Web.ModelBinding;
using System.Text;
using Tvp.TvpUtil;
using Microsoft.IdentityModel.Protocols;
using System.IO.Compression;
using System.Data.Entity;

namespace DraroTra.Controllers
{
    public partial class MultiUserSessionController : ApiController
    {
        [HttpPost]
        [Route("RendererRecommendations/{sessionName}")]
        [Route("~/MultiUserSession/RendererRecommendations/{sessionName}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage UpdateRendererRecommendations2(string sessionName, HttpRequestMessage request)
        {
            HttpResponseMessage response = null;

            // Each guard returns its own response when it fails, so the role check runs before the
            // body is touched.
            response = WebApiHelper.RedirectUnlessInRole(User, "Admin");
            if (response != null)
                return response;

            response = WebApiHelper.RedirectNullContent(request);
            if (response != null)
                return response;

            var contentType = request.Content.Headers.ContentType;
            // Falls back to an empty string so the JSON comparison below never dereferences a
            // missing Content-Type header or media type.
            var contentMediaType = contentType != null && contentType.MediaType != null ? contentType.MediaType : "";
            NameValueCollection nvc = null;

            // Form data is tested first, then multipart, then JSON. Any other body leaves nvc null
            // and goes on to parsing with no values.
            if (request.Content.IsFormData())
            {
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            }
            else if (request.Content.IsMimeMultipartContent())
            {
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            }
            else if (contentMediaType == "application/json")
            {
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);
            }

            bool removeExisting = false;
            // A missing or unparsable value leaves removeExisting false, so existing
            // recommendations are kept unless the client sends "true".
            bool.TryParse(WebApiHelper.GetValuesFromNvc(nvc, "RemoveExisting").FirstOrDefault(), out removeExisting);

            List<KeyValuePair<string, string>> indexAndFullName = RendererRecommendationHelper.ParseRendererRecommendationsFromFormDataNvc(nvc);

            // The session is looked up only after the body has been parsed. An unknown name ends
            // with 404 and writes nothing to the database.
            MultiUserSession session = Global.MultiUserSessionManager.GetSession(sessionName);
            if (session == null)
            {
                response = new HttpResponseMessage(HttpStatusCode.NotFound);
                return response;
            }

            // The context exists only for the update call and is disposed right after, before the
            // usage log entry is written.
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                RendererRecommendationHelper.UpdateMultiUserSessionRendererRecommendations(context, session.InstanceId, indexAndFullName, removeExisting);
            }

            UsageLogHelper.AddUsageLogEntry("RendererRecommendations", "UpdateForSession", true, 2, User.Identity.GetUserId(), string.Format("Saved {0} entries (remove existing = {1})", indexAndFullName.Count, removeExisting));

            response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent("RendererRecommendations update successful", System.Text.Encoding.UTF8);
            return response;
        }

        private double[] ParseVector3String(string v3s)
        {
            double[] vec3 = new double[3];
            bool succeeded = false;
            if (!string.IsNullOrWhiteSpace(v3s))
            {
                // Accepts exactly three comma-separated numbers made of digits and dots, each with
                // an optional leading minus. No spaces are allowed, so "1.5,-2,3" matches but
                // "1.5, -2, 3" does not.
                var regex = new System.Text.RegularExpressions.Regex("^(-?[\\d\\.]+),(-?[\\d\\.]+),(-?[\\d\\.]+)$");
                var match = regex.Match(v3s);
                if (match.Success)
                {
                    bool tryParseResult = true;
                    for (int i = 0; i < 3; i++)
                    {
                        string vs = match.Groups[i + 1].Value;
                        double vd = 0.0;
                        tryParseResult = double.TryParse(vs, out vd);
                        vec3[i] = vd;
                        // The regex also admits strings such as "1..2", which double.TryParse
                        // rejects. The loop stops at the first such component.
                        if (!tryParseResult)
                            break;
                    }
                    if (tryParseResult)
                        succeeded = true;
                }
            }

            // Returns null rather than a partly filled array whenever the string is blank, fails
            // the pattern or has a component that does not parse.
            return succeeded ? vec3 : null;
        }


        private double[] ParseVectorXyz(string vectorName, NameValueCollection nvc)
        {
            double[] vec3 = new double[3];
            bool succeeded = false;


            //a single parameter holds the vector as "x,y,z"
            var vectorParameter = WebApiHelper.GetValuesFromNvc(nvc, vectorName).FirstOrDefault();
            // A single combined parameter takes precedence. If it is absent or malformed, the
            // separate X, Y and Z parameters are tried.
            if (vectorParameter != null)
            {
                vec3 = ParseVector3String(vectorParameter);
                if (vec3 != null)
                    succeeded = true;
            }
            

            //otherwise try separate X, Y and Z parameters
            if (!succeeded)
            {
                // ParseVector3String returned null on failure, so a fresh array is needed before
                // the components are filled.
                if (vec3 == null)
                    vec3 = new double[3];
                string[] xyz = new string[] { "X", "Y", "Z" };
                for (int i = 0; i < 3; i++)
                {
                    string vs = WebApiHelper.GetValuesFromNvc(nvc, vectorName + xyz[i]).FirstOrDefault();
                    double vd = 0.0;
                    // double.TryParse yields 0.0 on failure, so a missing or unparsable component
                    // is stored as zero.
                    succeeded = double.TryParse(vs, out vd);
                    vec3[i] = vd;
                }
            }

            return succeeded ? vec3 : null;
            
        }
    }
}
