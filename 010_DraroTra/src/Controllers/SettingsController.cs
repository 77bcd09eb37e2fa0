/*
 * Admin-only Web API endpoints that list the built-in email notification templates and let an
 * admin replace a template's HTML. GetEmailTemplates builds an in-memory DataTable with one row
 * per template. Each row carries its own nested parameter table and the current body HTML from
 * EmailHelper. The table is then serialized as JSON or XML, chosen from the Accept header.
 * UpdateEmailTemplate checks role, content type and template name, in that order, before reading
 * the body and passing it to EmailHelper.SaveEmailTemplateToDataDir. Both endpoints first call
 * WebApiHelper.RedirectUnlessInRole and return its response whenever it is non-null.
 */
using System;
using System.Linq;
using System.Data;
using System.Xml;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Security;
using System.Web.ApplicationServices;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System.Security.Principal;
using DraroTra.Models;
using DraroTra.Logic;
using System.Text;


namespace DraroTra.Controllers
{
    /// <summary>
    /// Combined with the method routes, the endpoints are GET api/Settings/EmailTemplates and PUT
    /// api/Settings/EmailTemplates/{name}.
    /// </summary>
    [RoutePrefix("api/Settings")]
    public class SettingsController : ApiController
    {
        #region Endpoint - EmailTemplates (list)

        // Endpoint for listing of EmailTemplates available for this server.
        [HttpGet, Route("EmailTemplates"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage GetEmailTemplates(HttpRequestMessage request)
        {
            // Authorize
            HttpResponseMessage httpResponseMessage = null;
            // A null result means the caller is in the Admin role. Any non-null response is
            // returned unchanged, so nothing below runs for other callers.
            httpResponseMessage = WebApiHelper.RedirectUnlessInRole(base.User, "Admin");
            if (httpResponseMessage != null)
            {   // Not authorized, return an http response code for not authrorized
                return httpResponseMessage;
            }


            DataTable emailTemplates = new DataTable();
            emailTemplates.Columns.Add("Name", typeof(String));
            emailTemplates.Columns.Add("Description", typeof(String));
            // The Parameters column holds a whole DataTable per row, so each template can list its
            // own set of parameters; this nested table is what the serializers receive.
            emailTemplates.Columns.Add("Parameters", typeof(DataTable));
            emailTemplates.Columns.Add("BodyHtml", typeof(String));

            // The Parameters for an email template can be different for each template
            DataTable commonEmailParameters = new DataTable();
            // This table only defines the schema and never gets rows itself. Every template starts
            // from Clone(), which copies the columns but not the rows, so rows added for one
            // template never appear in another.
            commonEmailParameters.Columns.Add("Name", typeof(String));
            commonEmailParameters.Columns.Add("Required", typeof(Boolean));

            String name = null;
            String description = null;
            DataTable emailParams = null;
            String bodyHtml = null;
            
            // Add each template to the table
            name = "OnUserEnabled_PasswordLoginOnly";
            description = "Admin enabled a user's account for the first time in response to a registration. The user's account has a (local) password rather than an external login.";
            emailParams = commonEmailParameters.Clone();
            // The Boolean column is Required. Here only UserEmail is true; the other parameters
            // for this template are optional.
            emailParams.Rows.Add(new Object[] { "ServerUrl", false });
            emailParams.Rows.Add(new Object[] { "ContactName", false });
            emailParams.Rows.Add(new Object[] { "CompanyName", false });
            emailParams.Rows.Add(new Object[] { "UserEmail", true });
            emailParams.Rows.Add(new Object[] { "Password", false });
            emailParams.Rows.Add(new Object[] { "RegistrationDate", false });
            bodyHtml = EmailHelper.GetEmailTemplate_OnUserEnabled_PasswordLoginOnly();
            emailTemplates.Rows.Add(new Object[] { name, description, emailParams, bodyHtml });
             
            name = "OnUserEnabled_ExternalLoginOnly";
            description = "Admin enables a user's account for the first time in response to a registration. The user's account has an external login rather than a (local) password.";
            emailParams = commonEmailParameters.Clone();
            emailParams.Rows.Add(new Object[] { "ServerUrl", false });
            emailParams.Rows.Add(new Object[] { "ContactName", false });
            emailParams.Rows.Add(new Object[] { "CompanyName", false });
            emailParams.Rows.Add(new Object[] { "UserEmail", true });
            emailParams.Rows.Add(new Object[] { "RegistrationDate", false });
            bodyHtml = EmailHelper.GetEmailTemplate_OnUserEnabled_ExternalLoginOnly();
            emailTemplates.Rows.Add(new Object[] { name, description, emailParams, bodyHtml });
             
            name = "OnUserRegistration";
            description = "User has registered for a (user) account. An admin will need to enable the user's account before they can sign in.";
            emailParams = commonEmailParameters.Clone();
            emailParams.Rows.Add(new Object[] { "ServerUrl", false });
            emailParams.Rows.Add(new Object[] { "ContactName", false });
            emailParams.Rows.Add(new Object[] { "CompanyName", false });
            emailParams.Rows.Add(new Object[] { "UserEmail", true });
            emailParams.Rows.Add(new Object[] { "Password", false });
            emailParams.Rows.Add(new Object[] { "RegistrationDate", false });
            bodyHtml = EmailHelper.GetEmailTemplate_OnUserRegistration();
            emailTemplates.Rows.Add(new Object[] { name, description, emailParams, bodyHtml });

            name = "OnUserRegistration_ToAdmin";
            description = "User has registered for a (user) account. This is sent to the admin to notify them to decide to enable the new user's account.";
            emailParams = commonEmailParameters.Clone();
            emailParams.Rows.Add(new Object[] { "ServerUrl", false });
            emailParams.Rows.Add(new Object[] { "ContactName", false });
            emailParams.Rows.Add(new Object[] { "CompanyName", false });
            emailParams.Rows.Add(new Object[] { "UserEmail", true });
            emailParams.Rows.Add(new Object[] { "RegistrationDate", false });
            bodyHtml = EmailHelper.GetEmailTemplate_OnUserRegistration_ToAdmin();
            emailTemplates.Rows.Add(new Object[] { name, description, emailParams, bodyHtml });

            name = "OnUserRegistrationByAdmin";
            description = "User was registered for a (user) account by an admin. The account is enabled which allows the user to sign in. The email to the user will contain the chosen/generated (local) password.";
            emailParams = commonEmailParameters.Clone();
            emailParams.Rows.Add(new Object[] { "ServerUrl", false });
            emailParams.Rows.Add(new Object[] { "ContactName", false });
            emailParams.Rows.Add(new Object[] { "Company", false });
            emailParams.Rows.Add(new Object[] { "UserEmail", true });
            emailParams.Rows.Add(new Object[] { "UserPassword", false });
            emailParams.Rows.Add(new Object[] { "RegistrationDate", false });
            bodyHtml = EmailHelper.GetEmailTemplate_OnUserRegistrationByAdmin();
            emailTemplates.Rows.Add(new Object[] { name, description, emailParams, bodyHtml });

            name = "OnPasswordChangeByAdmin";
            description = "User's password was changed by an admin. The email to the user will contain the chosen/generated (local) password.";
            emailParams = commonEmailParameters.Clone();
            emailParams.Rows.Add(new Object[] { "ServerUrl", false });
            emailParams.Rows.Add(new Object[] { "UserEmail", true });
            // Unlike the other templates, this one requires the password as well as the email and
            // lists only three parameters.
            emailParams.Rows.Add(new Object[] { "UserPassword", true });
            bodyHtml = EmailHelper.GetEmailTemplate_OnPasswordChangeByAdmin();
            emailTemplates.Rows.Add(new Object[] { name, description, emailParams, bodyHtml });



            if ( ( request.Headers.Accept != null ) &&
                 ( request.Headers.Accept.Where(a => a.MediaType.Contains("application/json")).Any() )  
                )
            {
                // Return as json
                String jsonStr = JsonHelper.SerializeDataTableAsJsonString(emailTemplates, false, true, false, true);
                httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                httpResponseMessage.Content = new StringContent(jsonStr, System.Text.Encoding.UTF8, "application/json");
            }
            else
            {
                // Default to xml
                XmlDocument xmlDoc = XmlHelper.SerializeDataTableAsXmlDocument(emailTemplates, "EmailNotification", true);
                // Only the XML path checks for a null serialization result, answering 404 in that
                // case; the JSON string is sent as returned.
                if (xmlDoc == null)
                {
                    httpResponseMessage = new HttpResponseMessage(HttpStatusCode.NotFound);
                }
                else
                {
                    // The document is written with the same UTF-8 encoding that the StringContent
                    // declares as its charset.
                    String xmlStr = XmlHelper.WriteXmlToString(xmlDoc, System.Text.Encoding.UTF8);
                    httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                    httpResponseMessage.Content = new StringContent(xmlStr, System.Text.Encoding.UTF8, "application/xml");
                }
            }

            return httpResponseMessage;
        }

        #endregion
        #region Endpoint - UpdateEmailTemplate

        // Endpoint for updating an email template. 
        // Pass the name of the email template previously returned from GetEmailTemplates, along with a replacement html by PUT
        [HttpPut, Route("EmailTemplates/{name}"), EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage UpdateEmailTemplate(HttpRequestMessage request, String name)
        {
            // Authorize
            HttpResponseMessage httpResponseMessage = null;
            // Same role gate as the listing endpoint: a non-null response ends the request before
            // the body is read.
            httpResponseMessage = WebApiHelper.RedirectUnlessInRole(base.User, "Admin");
            if (httpResponseMessage != null)
            {   // Not authorized, return an http response code for not authorized
                return httpResponseMessage;
            }

            // Check that the content type is text/html
            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;
            // A missing header or missing media type collapses to "", which fails the check and
            // gives 400. The test is a case-sensitive substring match on the media type, so
            // "text/html" passes.
            if ((contentType == null ? "" : (contentType.MediaType == null ? "" : contentType.MediaType)).Contains("text/html") == false)
            {
                httpResponseMessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
                httpResponseMessage.Content = new StringContent("Content type \"text/html\" expected", Encoding.UTF8);
                return httpResponseMessage;
            }

            // Verify that the specified name is one of the known valid email template names
            String[] validEmailTemplateNames = EmailHelper.GetValidEmailTemplateNames();
            // The match ignores case, so "onuserregistration" is accepted for
            // "OnUserRegistration". The name later passed to the save call is still the caller's
            // spelling, not the canonical one from the list.
            if (validEmailTemplateNames.Where(a => String.Compare(a, name, true) == 0).Any() == false)
            {
                httpResponseMessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
                // On a mismatch, the 400 body lists every valid name joined with ", " so the
                // client can correct the request.
                httpResponseMessage.Content = new StringContent(String.Format("Email template name must be one of the following: {0}", String.Join(", ", validEmailTemplateNames)), Encoding.UTF8);
                return httpResponseMessage;
            }

            // Read the contents (as a string) from the request body
            Task<String> contentStringTask = request.Content.ReadAsStringAsync();
            // The body is read synchronously with a 15-second limit (TimeSpan hours, minutes,
            // seconds = 0, 0, 15). Wait returns false only on timeout; a faulted read makes Wait
            // throw an AggregateException instead of reaching the 500 branch.
            if (contentStringTask.Wait(new TimeSpan(0, 0, 15)) == true)
            {
                // Result returns without further blocking because Wait reported completion. The
                // raw HTML is stored under the route name as given.
                EmailHelper.SaveEmailTemplateToDataDir(name, contentStringTask.Result);
                httpResponseMessage = new HttpResponseMessage(HttpStatusCode.OK);
                httpResponseMessage.Content = new StringContent("Email notification updated", Encoding.UTF8);
            }
            else
            {
                // Reached only when the read did not finish within 15 seconds; the pending read
                // task is not cancelled.
                httpResponseMessage = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                httpResponseMessage.Content = new StringContent("Error reading content", Encoding.UTF8);
            }

            return httpResponseMessage;
        }

        #endregion

    }
}
