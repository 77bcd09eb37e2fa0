/*
 * Issues a phone-change token for the signed-in user and the entered number, texts it when an SMS
 * service is configured, and forwards to the verification page with the number URL-encoded.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Web.UI;
using System.Web.Configuration;
using DraroTra.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;

namespace DraroTra.Account
{
    public partial class AddPhoneNumber : System.Web.UI.Page
    {
        protected void PhoneNumber_Click(object sender, System.EventArgs e)
        {
            var manager = Context.GetOwinContext().GetUserManager<ApplicationUserManager>();
            // The token is bound to both the user id and this exact number.
            var code = manager.GenerateChangePhoneNumberToken(User.Identity.GetUserId(), PhoneNumber.Text);
            if (manager.SmsService != null)
            {
                var message = new IdentityMessage
                {
                    Destination = PhoneNumber.Text,
                    Body = "Your security code is " + code
                };
                manager.SmsService.Send(message);
            }
            // The redirect happens even without an SMS service; false lets the request finish
            // instead of ending it here.
            Response.Redirect("~/Account/VerifyPhoneNumber?PhoneNumber=" + HttpUtility.UrlEncode(PhoneNumber.Text), false);
        }
    }
}
