/*
 * Admin test page that shows the configured SMTP host, port and login user and sends a test email
 * on request. Page_Load fills the labels from appSettings on every request. A command named
 * "testsend" with a non-empty argument takes the address typed into the text box and sends a test
 * message from the current user's name through the OWIN user manager, then shows the result HTML.
 * Failures are logged and shown as text. Two helpers turn a dictionary or a DataTable into HTML
 * table markup.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using DraroTra.EFContext.Application;

namespace DraroTra.ARWebServer.Manage
{
	public partial class Test : System.Web.UI.Page
    {
        public string urlPrefix;

        protected Label smtphost_Label;
        protected Label smtpport_Label;
        protected Label smtplogin_Label;
        protected TextBox SendToAddressTextBox;
        protected LinkButton SendTestEmailButton;

        protected HtmlGenericControl TestResponseDiv;
        protected HtmlGenericControl TestTpmMsgDiv;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = Page.ResolveClientUrl("~").TrimEnd('/');

            smtphost_Label.Text = ConfigurationManager.AppSettings["SmtpHost"];
            smtpport_Label.Text = ConfigurationManager.AppSettings["SmtpPort"];

            var smtpLoginUser = ConfigurationManager.AppSettings["SmtpLoginUser"];
            var smtpLoginPassword = ConfigurationManager.AppSettings["SmtpLoginPassword"];

            // A blank or whitespace-only login user is shown as "(none)".
            smtplogin_Label.Text = (string.IsNullOrWhiteSpace(smtpLoginUser)) ? "(none)" : smtpLoginUser;
        }
        protected void Test_Command(Object sender, CommandEventArgs e)
        {
            string cmdName = e.CommandName.ToLower();
            string cmdArg = (e.CommandArgument != null ? e.CommandArgument.ToString().ToLower() : "");
            // Without a command argument nothing happens, even for "testsend".
            if (!string.IsNullOrEmpty(cmdArg))
            {
                try
                {
                    if (cmdName == "testsend")
					{
                        string sendtoAddress = SendToAddressTextBox.Text;

                        // The signed-in user's name is passed as the sender and the text box value
                        // as the recipient, with no format check here.
                        SendTestEmail(sendtoAddress, User.Identity.GetUserName());
                    }
                }
                catch (Exception ex)
                {
                    string exceptionText = DraroTra.Logic.ExceptionUtility.WriteExceptionToString(ex, true);
                    DraroTra.Logic.UsageLogHelper.AddUsageLogEntry("Test ", cmdName + " " + cmdArg, true, 4 /*major*/, User.Identity.GetUserId(), exceptionText);
                    TestResponseDiv.InnerText = exceptionText;
                }
            }
        }

        private void SendTestEmail(string emailTo, string emailFrom)
        {
            ApplicationUserManager userManager = Request.GetOwinContext().GetUserManager<ApplicationUserManager>();
            string emailResult = null;
            // The helper reports its outcome through emailResult, which is written as HTML, unlike
            // exception text, which is written as plain text.
            Logic.EmailHelper.SendEmail_Test(Request, userManager, emailFrom, emailTo, out emailResult);
            TestResponseDiv.InnerHtml = emailResult;
        }

        /// <summary>
        /// Builds one row per key, with the key in a header cell and its value in a data cell, in
        /// the dictionary's enumeration order.
        /// </summary>
        public string DictionaryToHtmlTableMarkup(Dictionary<string, string> dict)
        {
            var sb = new StringBuilder();
            sb.Append("<table>");
            foreach (var key in dict.Keys)
            {
                sb.AppendFormat("<tr><th>{0}</th><td>{1}</td></tr>", key, dict[key]);
            }
            sb.Append("</table>");

            return sb.ToString();
        }

        /// <summary>
        /// Renders the column names as a header row and each row's cells in column order; DBNull
        /// values become empty cells.
        /// </summary>
        public string DataTableToHtmlTableMarkup(DataTable dt)
        {
            var sb = new StringBuilder();

            sb.Append("<table class='table'>");
            sb.Append("<thead><tr>");
            foreach (DataColumn column in dt.Columns)
            {
                sb.AppendFormat("<th>{0}</th>", column.ColumnName);
            }
            sb.Append("</tr></thead>");

            sb.Append("<tbody>");
            //for each row
            foreach (DataRow row in dt.Rows)
            {
                sb.Append("<tr>");
                //for each column
                foreach (DataColumn column in dt.Columns)
                {
                    //display data
                    if (row[column] != DBNull.Value)
                    {
                        // A cell that holds a DataTable with at least one row is rendered as a
                        // nested table by calling this method again; an empty one goes to the else
                        // branch and is formatted through ToString.
                        if ((column.DataType == typeof(DataTable)) && (((DataTable)row[column]).Rows.Count > 0))
						{
                            sb.AppendFormat("<td>{0}</td>", DataTableToHtmlTableMarkup(((DataTable)(row[column]))));
                        }
                        else
						{
                            sb.AppendFormat("<td>{0}</td>", row[column]);
                        }
                    }
                    else
                    {
                        sb.Append("<td></td>");
                    }
                }
                sb.Append("</tr>");
            }

            sb.Append("</tbody>");
            sb.Append("</table>");
            return sb.ToString();
        }
    }
}
