/*
 * Moves a customer's machine licence from one machine id to another for callers in the
 * "LicenceCutter" role. The request body is read as form data or JSON into a name-value
 * collection, and the required fields are pulled from it. The licence is then found through the
 * customer's email, its current machine and its id, and is pointed at the new machine, which is
 * created first if it is not stored yet. Missing fields or failed lookups end in a 202 "Rejected"
 * reply rather than an error status.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.Licensing;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    public partial class LicensesController : ApiController
    {
        [HttpPost]
        [Route("MachineChange")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ChangeMachineLicense(HttpRequestMessage request)
        {
            // Serves both as the early-exit response and as the result; it stays null until
            // success, so the final null check decides rejection.
            HttpResponseMessage redirect = null;

            // The role check comes before the body is touched; any response the helper returns is
            // passed back unchanged.
            redirect = WebApiHelper.RedirectUnlessInRole(User, "LicenceCutter");
            if (redirect != null)
                return redirect;

            redirect = WebApiHelper.RedirectNullContent(request);
            if (redirect != null)
                return redirect;

            MediaTypeHeaderValue contentType = request.Content.Headers.ContentType;

            // Falls back to an empty string when no content type is sent, so the JSON comparison
            // below cannot fail on null. MediaType excludes parameters, so "application/json;
            // charset=utf-8" still matches.
            string mediaType = contentType != null && contentType.MediaType != null ? contentType.MediaType : "";        

            NameValueCollection formData = null;

            if (request.Content.IsFormData())
                formData = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (mediaType == "application/json")
                formData = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            // Either spelling of the id key is accepted; a non-blank "LicenseId" takes precedence
            // over "LicenceId".
            string licenceId = WebApiHelper.GetValuesFromNvc(formData, "LicenseId").FirstOrDefault();
            if (string.IsNullOrWhiteSpace(licenceId))
                licenceId = WebApiHelper.GetValuesFromNvc(formData, "LicenceId").FirstOrDefault();

            string customerEmail = WebApiHelper.GetValuesFromNvc(formData, "EmailAddress").FirstOrDefault();
            string machineId = WebApiHelper.GetValuesFromNvc(formData, "MachineId").FirstOrDefault();
            string newMachineId = WebApiHelper.GetValuesFromNvc(formData, "NewMachineId").FirstOrDefault();
            string newMachineDesc = WebApiHelper.GetValuesFromNvc(formData, "NewMachineDesc").FirstOrDefault();
            string newMachineType = WebApiHelper.GetValuesFromNvc(formData, "NewMachineType").FirstOrDefault();

            // Only these four fields are required; the description and type may be blank.
            if (!string.IsNullOrWhiteSpace(licenceId) && !string.IsNullOrWhiteSpace(customerEmail) &&
                !string.IsNullOrWhiteSpace(machineId) && !string.IsNullOrWhiteSpace(newMachineId))
            {
                using (ApplicationDbContext context = new ApplicationDbContext())
                {
                    Customer cust = context.Customers.Where(a => a.EmailAddress == customerEmail).FirstOrDefault();
                    if (cust != null)
                    {
                        // The licence must belong to this customer and currently sit on the stated
                        // old machine; a stale MachineId makes this null and the request is
                        // rejected.
                        CustomerMachineLicence licence = context.CustomerMachineLicences.Where(a => a.CustomerId == cust.Id && 
                            a.MachineId == machineId && a.Id == licenceId).FirstOrDefault();
                        if (licence != null)
                        {
                            Machine machine = context.Machines.Where(a => a.Id == newMachineId).FirstOrDefault();
                            if (machine == null)
                            {                                
                                // The new machine is saved on its own first, so it stays stored
                                // even if the licence update afterwards does not complete.
                                machine = LicensingHelper.CreateNewMachine(newMachineId, cust, newMachineDesc, newMachineType);
                                context.Machines.Add(machine);
                                context.SaveChanges();
                            }

                            // Kept before the overwrite so the log note can show both ids.
                            string oldMachineId = licence.MachineId;

                            licence.MachineId = machine.Id;
                            licence.ModifiedDate = DateTime.Now;
                            context.SaveChanges();

                            string notes = string.Format("License {0} for customer {1} has had it's machine changed from {2} to {3}", licence.Id,
                                cust.EmailAddress, oldMachineId, machine.Id);

                            // Logged only after the licence change has been saved.
                            UsageLogHelper.AddUsageLogEntry("Licensing", "LicensedMachineChange", true, 5, User.Identity.GetUserId(),
                                notes);

                            redirect = new HttpResponseMessage(HttpStatusCode.OK);
                            redirect.Content = new StringContent("Licence updated");
                        }
                    }
                }
            }

            if (redirect == null)
            {
                // Rejection returns 202 Accepted, not a 4xx code, so callers must read the body to
                // tell a rejection from a success.
                redirect = new HttpResponseMessage(HttpStatusCode.Accepted);
                redirect.Content = new StringContent("Rejected licence update");
            }

            return redirect;
        }
    }
    
}
