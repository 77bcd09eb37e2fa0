/*
 * Builds an error page from either the server's last unhandled exception or the type and msg
 * query-string values. Every request that gets past the first check gets the friendly message.
 * Local requests also see the exception's type and full text, the handler name, and an HTML list
 * of each exception in the inner chain. The error is then logged to a file, and the server's last
 * error is cleared after logging.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.Error
{
    public partial class ErrorPage : System.Web.UI.Page
    {
        public string urlPrefix;

        protected void Page_Load(object sender, EventArgs e)
        {
            urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');

            Exception exception = Server.GetLastError();
            string errorType = Request.QueryString["type"];
            string errorMessage = Request.QueryString["msg"];

            // With neither a pending exception nor a msg value there is nothing to report, so the
            // user is sent to ARWebServer and nothing is logged.
            if (exception == null && errorMessage == null)
            {
                Response.Redirect("~/ARWebServer");
                return;
            }

            // Set the error messages
            string friendlyMsg = "A problem has occurred on this web site. Please try again. If this error continues, please contact support.";
            string file_Error_Msg = "An HTTP error occurred. Page Not found. Please try again.";

            // Default the message to the standard friendly message first
            FriendlyErrorMsg.Text = friendlyMsg;

            string handler = Request.QueryString["handler"];
            if (handler == null)
                handler = "Error Page";


            //Check if this is a 404 error and show the 404 message instead
            if (errorMessage == "404")
            {
                // A msg of "404" wraps any pending exception as the inner exception of a 404
                // HttpException, so the chain listed below still shows the original error.
                exception = new HttpException(404, file_Error_Msg, exception);
                FriendlyErrorMsg.Text = exception.Message;
            }

            if (Request.IsLocal)
            {
                // detailed error for local requests
                if (exception != null)
                {
                    string exceptionMsg = Logic.ExceptionUtility.WriteExceptionToString(exception);
                    ErrorType.Text = exception.GetType().ToString();
                    ErrorMsg.Text = exceptionMsg;
                }
                else
                {
                    ErrorType.Text = errorType;
                    ErrorMsg.Text = errorMessage;
                }
                ErrorHandler.Text = handler;
                DetailedErrorPanel.Visible = true;

                System.Text.StringBuilder info = new System.Text.StringBuilder();
                info.Append("<ul>");

                // Walks from the outermost exception inward; for an error given only in the query
                // string, exception is null and the list stays empty.
                for (Exception ex = exception; ex != null; ex = ex.InnerException)
                {
                    info.Append("<li><table>");
                    info.AppendFormat("<tr><th>Exception Type:</th><td>{0}<td><tr>", ex.GetType().ToString());
                    info.AppendFormat("<tr><th>Exception Message:</th><td>{0}<td><tr>", ex.Message);
                    info.AppendFormat("<tr><th>Exception Source:</th><td>{0}<td><tr>", ex.Source);
                    info.AppendFormat("<tr><th>Exception StackTrace:</th><td>{0}<td><tr>", ex.StackTrace);
                    info.Append("</table></li>");
                }

                info.Append("</ul>");

                FullInfoText.Text = info.ToString();
            }

            // Log the error to a file
            Logic.ExceptionUtility.LogExceptionToFile(exception, handler);

            // ClearError runs only after logging, because logging still needs the exception
            // object.
            if (exception != null)
            {
                // Clear the last exception
                Server.ClearError();
            }
        }
    }
}
