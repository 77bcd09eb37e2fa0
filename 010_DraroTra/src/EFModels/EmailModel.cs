/*
 * Builds outgoing HTML mail and hands it to an SMTP client configured from app settings.
 * configSendEmailasync turns an identity message into a MailMessage and, if configured, passes it
 * through AddImageSigToMailMessage to append an inline signature image before calling
 * SendEmailAsync. SendEmailToAdmin builds a message for the configured admin list and calls the
 * same sender. SendEmailAsync reads host, port, SSL and login settings on every call. When the
 * settings or the message are unusable it writes a usage log entry and returns a completed task
 * without sending; otherwise it returns the task from SmtpClient.SendMailAsync.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web;
using DraroTra.Logic;

namespace DraroTra.EFModels
{
    public class EmailModel
    {
        /// <summary>
        /// Maps the message's Destination, Subject and Body onto a MailMessage and returns the task
        /// from SendEmailAsync.
        /// </summary>
        public Task configSendEmailasync(IdentityMessage message)
        {
            string fromAddress = ConfigurationManager.AppSettings["EmailFromAddress"];

            string[] toAddresses = new string[0];

            if (message.Destination != null)
            {
                toAddresses = message.Destination.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToArray();
            }





            MailMessage mail = new MailMessage();




            mail.Body = message.Body;


            // The body is always flagged as HTML, whatever text the caller supplied.
            mail.IsBodyHtml = true;

            foreach (string to in toAddresses)
            {
                mail.To.Add(to);
            }


            mail.Subject = message.Subject;
            // These address steps run before SendEmailAsync's try block, so a missing
            // EmailFromAddress or a malformed recipient throws to the caller instead of being
            // logged.
            mail.From = new MailAddress(fromAddress);
            mail.Sender = new MailAddress(fromAddress);







            bool shouldAttachSignatureImage = false;
            // The signature is added only when AppendEmailsWithSignatureImage parses as true; a
            // missing or unparsable value counts as false. The call may return a new message
            // object, which is why the variable is reassigned.
            if (bool.TryParse(ConfigurationManager.AppSettings["AppendEmailsWithSignatureImage"], out shouldAttachSignatureImage) && shouldAttachSignatureImage)
            {
                mail = AddImageSigToMailMessage(mail);
            }




            return SendEmailAsync(mail);
        }

        /// <summary>
        /// Returns the input unchanged when no signature image is configured, the file is absent
        /// under the application's Images folder, or the extension is not one of the listed image
        /// types. Otherwise it returns a new message whose HTML lives in an alternate view with the
        /// image embedded.
        /// </summary>
        public MailMessage AddImageSigToMailMessage(MailMessage mailMessage)
        {
            string appPath = HttpRuntime.AppDomainAppPath;
            string emailSignatureImage = ConfigurationManager.AppSettings["EmailSignatureImage"];
            string imageSigFile = string.IsNullOrWhiteSpace(emailSignatureImage) ? null : System.IO.Path.Combine(appPath, "Images", emailSignatureImage);

            if (string.IsNullOrWhiteSpace(emailSignatureImage) || !File.Exists(imageSigFile))
            {
                return mailMessage;
            }

            string contentType = null;

            // The extension is lowercased first, so "sig.PNG" maps to image/png; both .jpg and
            // .jpeg map to image/jpeg.
            switch(Path.GetExtension(emailSignatureImage).ToLower())
            {
                case ".png":
                    contentType = "image/png";
                    break;
                case ".jpg":
                case ".jpeg":
                    contentType = "image/jpeg";
                    break;
                case ".bmp":
                    contentType = "image/bmp";
                    break;
                case ".gif":
                    contentType = "image/gif";
                    break;
                case ".webp":
                    contentType = "image/webp";
                    break;
            }

            if (contentType == null)
            {
                return mailMessage;
            }

            LinkedResource inline = new LinkedResource(imageSigFile, contentType);
            // A fresh GUID ties the img tag's cid: reference to this linked resource, so the HTML
            // can point at the embedded image.
            inline.ContentId = Guid.NewGuid().ToString();

            // The original body with an img tag appended becomes the HTML view that carries the
            // image.
            AlternateView av1 = AlternateView.CreateAlternateViewFromString(mailMessage.Body + string.Format("<br/><img src=\"cid:{0}\" />", inline.ContentId), null, System.Net.Mime.MediaTypeNames.Text.Html);
            av1.LinkedResources.Add(inline);


            // Only To, Subject, From and Sender are copied to the new message. Anything else set
            // on the original, such as CC or attachments, is not carried over, and the body text
            // exists only inside the alternate view.
            MailMessage mailInline = new MailMessage();

            mailInline.AlternateViews.Add(av1);


            foreach (var curTo in mailMessage.To)
            {
                mailInline.To.Add(curTo);
            }

            mailInline.Subject = mailMessage.Subject;
            mailInline.From = mailMessage.From;
            mailInline.Sender = mailMessage.Sender;
            mailInline.IsBodyHtml = true;



            return mailInline;
        }

        /// <summary>
        /// Logs the reason and returns a completed task when SmtpHost or SmtpPort is unusable, when
        /// the message, its addresses or its body are null, or when setting up the send throws.
        /// Otherwise it returns the SendMailAsync task, so a failure reported through that task
        /// reaches the caller rather than this catch.
        /// </summary>
        public Task SendEmailAsync(MailMessage mailMessage)
        {

            try
            {
                string smtpHost = System.Configuration.ConfigurationManager.AppSettings["SmtpHost"];
                string portString = System.Configuration.ConfigurationManager.AppSettings["SmtpPort"];

                bool smtpUseSsl = false;
                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["SmtpEnableSsl"], out smtpUseSsl);

                string loginUser = System.Configuration.ConfigurationManager.AppSettings["SmtpLoginUser"];
                string loginPassword = System.Configuration.ConfigurationManager.AppSettings["SmtpLoginPassword"];
                string loginDomain = System.Configuration.ConfigurationManager.AppSettings["SmtpLoginDomain"];






                if (string.IsNullOrWhiteSpace(smtpHost))
                {
                    string reason = "Application key 'SmtpHost' is missing from web config.";

                    UsageLogHelper.AddUsageLogEntry("Email", "SendError", false, 7, null, reason);

                    return Task.CompletedTask;
                }

                int? port = 0;
                // Blank, non-numeric or negative ports are rejected. "587" and "0" pass the check,
                // while "-1" or "abc" log an error and return.
                if (string.IsNullOrWhiteSpace(portString) || !int.TryParse(portString, out var setPort) || setPort < 0)
                {
                    string reason = "Application key 'SmtpPort' is missing (or not an integer >= 0) in web config.";

                    UsageLogHelper.AddUsageLogEntry("Email", "SendError", false, 7, null, reason);

                    return Task.CompletedTask;
                }
                port = setPort;



                if (mailMessage == null || mailMessage.To == null || mailMessage.From == null || mailMessage.Body == null)
                {
                    string reasoning = null;

                    if(mailMessage == null)
                    {
                        reasoning = "Mail message is null";
                    }
                    else if(mailMessage.To == null || mailMessage.From == null)
                    {
                        reasoning = String.Format("Mail message to/from is incomplete. To='{0}', From='{1}'", mailMessage.To, mailMessage.From);
                    }
                    else if(mailMessage.Body == null)
                    {
                        reasoning = "Mail message body is empty.";
                    }

                    UsageLogHelper.AddUsageLogEntry("Email", "SendError", false, 7, null, reasoning);

                    return Task.CompletedTask;
                }




                SmtpClient smtpClient = new SmtpClient(smtpHost, port.Value);

                smtpClient.EnableSsl = smtpUseSsl;



                // The method returns before the send finishes and keeps no other reference to the
                // client, so the client is disposed from its own SendCompleted handler.
                smtpClient.SendCompleted += delegate(object s, System.ComponentModel.AsyncCompletedEventArgs e)
                {
                    smtpClient.Dispose();
                };

                // Credentials are set only when SmtpLoginUser is non-blank. A non-blank
                // SmtpLoginDomain selects the three-argument NetworkCredential.
                if (!string.IsNullOrWhiteSpace(loginUser))
                {
                    if(string.IsNullOrWhiteSpace(loginDomain))
                    {
                        smtpClient.Credentials = new System.Net.NetworkCredential(loginUser, loginPassword);
                    }
                    else
                    {
                        smtpClient.Credentials = new System.Net.NetworkCredential(loginUser, loginPassword, loginDomain);
                    }
                }



                return smtpClient.SendMailAsync(mailMessage);
            }
            catch (Exception ex)
            {
                string reason = ExceptionUtility.WriteExceptionToString(ex);

                UsageLogHelper.AddUsageLogEntry("Email", "SendError", false, 7, null, reason);

                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Sends HTML from the supplied user name and email to every address in
        /// EmailToAdminAddress, split on ';' or ',' as in configSendEmailasync. A missing setting
        /// leaves To empty, but SendEmailAsync is still called.
        /// </summary>
        public Task SendEmailToAdmin(string fromUserName, string fromEmail, string subject, string messageBodyHtml)
        {
            string toAdmin = System.Configuration.ConfigurationManager.AppSettings["EmailToAdminAddress"];

            string[] admins = new string[0];
            if (toAdmin != null)
            {
                admins = toAdmin.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToArray();
            }

            MailMessage message = new MailMessage();

            message.Body = messageBodyHtml;
            message.IsBodyHtml = true;
            message.From = new MailAddress(fromEmail, fromUserName);
            message.Sender = new MailAddress(fromEmail, fromUserName);
            message.Subject = subject;

            foreach (string to in admins)
            {
                message.To.Add(to);
            }

            return SendEmailAsync(message);
        }
    }
}
