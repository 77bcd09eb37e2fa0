/*
 * SignalR hub pipeline module that reads the inner exception of an incoming hub error and then
 * hands the error to the base handling unchanged.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace DraroTra.Logic.Networking
{
    public class ErrorHandlingPipelineModule : HubPipelineModule
    {
        protected override void OnIncomingError(ExceptionContext exceptionContext, IHubIncomingInvokerContext invokerContext)
        {
            var innerErrMsg = exceptionContext.Error.InnerException;

            base.OnIncomingError(exceptionContext, invokerContext);
        }
    }
}
