/*
 * Tells Web API to stream the request body, rather than buffer it, for the model upload path only;
 * all other requests and all responses keep the default buffered behaviour.
 */
namespace DraroTra
{
    using System.Net.Http;
    using System.Web;
    using System.Web.Http.WebHost;

    public class NoBufferPolicySelector : WebHostBufferPolicySelector
    {
        public override bool UseBufferedInputStream(object hostContext)
        {
            HttpContextBase? context = hostContext as HttpContextBase;

            if (context != null)
            {
                // The comparison ignores case, so "/Models/Upload" streams too.
                if (string.Equals(context.Request.Path, "/models/upload", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        public override bool UseBufferedOutputStream(HttpResponseMessage response)
        {
            return base.UseBufferedOutputStream(response);
        }
    }
}
