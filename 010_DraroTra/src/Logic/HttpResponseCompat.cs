/*
 * Reads HttpResponse.HeadersWritten where the runtime has it, and answers false where the member
 * is missing by catching the MissingMethodException raised at the call into a separate method.
 */
using System;
using System.Runtime.CompilerServices;
using System.Web;

namespace DraroTra.Logic
{
    /// <summary>
    /// HttpResponse.HeadersWritten is missing from Mono's System.Web; there it reads as false.
    /// </summary>
    public static class HttpResponseCompat
    {
        public static bool HeadersWritten(HttpResponse response)
        {
            try
            {
                return ReadHeadersWritten(response);
            }
            catch (MissingMethodException)
            {
                return false;
            }
        }

        /// <summary>
        /// Kept out of line so the missing member is bound when this method is compiled, which
        /// raises the exception at the call inside the try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ReadHeadersWritten(HttpResponse response)
        {
            return response.HeadersWritten;
        }
    }
}
