/*
 * Plugs into Web API exception handling. The logger builds a text description of the exception and
 * prefixes it with the request method and URI. That text lists each entity validation error, every
 * flattened inner exception of an aggregate, or the inner-exception chain with stack traces. The
 * logger writes this to the usage log and falls back to the error log file if that call throws.
 * The handler replaces every error response with a plain-text 500 that carries a fixed message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using System.Data.Entity.Validation;

namespace DraroTra.Logic
{
    public class MyWebApiExceptionLogger : ExceptionLogger
    {
        public override void Log(ExceptionLoggerContext context)
        {
            string exceptionName = "";
            // Stays empty when there is no context or no request, so the entry is then written
            // without details.
            string logDetails = "";
            if (context != null)
            {
                exceptionName = context.Exception.GetType().Name;
                var sb = new StringBuilder();
                // Validation errors are listed only as property and message pairs, without the
                // exception's own message or stack trace.
                if (context.Exception is DbEntityValidationException)
                {
                    sb.AppendLine("Validation Errors:");
                    foreach (var eve in (context.Exception as DbEntityValidationException).EntityValidationErrors)
                    {
                        foreach (var ve in eve.ValidationErrors)
                        {
                            sb.AppendLine("Property: " + ve.PropertyName + " Error: " + ve.ErrorMessage);
                        }
                    }
                } else if(context.Exception is AggregateException)
                {
                    var aggExc = ExceptionUtility.WriteAggregateExceptionsToString((context.Exception as AggregateException),true);
                    sb.Append(aggExc);
                }
                else
                {
                    var svex = ExceptionUtility.WriteExceptionToString(context.Exception, true);
                    sb.Append(svex);
                }

                if (context.ExceptionContext.Request != null)
                {
                    logDetails = $"Exception(s) raised during [{context.ExceptionContext.Request.Method}] request to \"{context.ExceptionContext.Request.RequestUri.ToString()}\":\r\n{sb.ToString()}";
                }
            }

            // Any failure while writing the usage log entry is swallowed and the exception goes to
            // the error log file instead, which writes nothing and returns false when the data
            // directory step has not completed.
            try
            {
                UsageLogHelper.AddUsageLogEntry("Web API Exception", exceptionName, false, (int)LogSeverity.Error, null, logDetails);
            }
            catch
            {
                ExceptionUtility.LogExceptionToFile(context.Exception, "MyExceptionLogger");
            }
        }
    }

    public class MyWebApiExceptionHandler : ExceptionHandler
    {
        public override void Handle(ExceptionHandlerContext context)
        {
            context.Result = new TextPlainErrorResult
            {
                Request = context.ExceptionContext.Request,
                Content = "The server encountered an unhandled exception when processing this request. Please see the event log for details."
            };
        }

        public override bool ShouldHandle(ExceptionHandlerContext context)
        {
            // Claims every exception, wherever it was caught.
            return true;
        }

        private class TextPlainErrorResult : IHttpActionResult
        {
            public HttpRequestMessage Request { get; set; }

            public string Content { get; set; }
                 
            public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
            {
                // StringContent sends the message as text/plain in UTF-8, and attaching the
                // request ties the response to the call that failed.
                HttpResponseMessage response =
                    new HttpResponseMessage(HttpStatusCode.InternalServerError)
                    {
                        Content = new StringContent(Content),
                        RequestMessage = Request
                    };
                return Task.FromResult(response);
            }
    }
}
}
