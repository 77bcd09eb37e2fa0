using System.Linq;
using System.Net.Http;

namespace DraroTra.Logic
{
    public static class HttpResponseHelper
    {
        public static string ChooseReturnMediaType(HttpRequestMessage request, string[] methodSupportedMediaTypes)
        {
            if (request.Headers.Accept == null || methodSupportedMediaTypes == null)
            {
                return null;
            }

            int len = methodSupportedMediaTypes.Length;
            string bestMatch = null;
            // Starting below the -1 given to unmatched types means the first supported type wins
            // when nothing matches. An empty array returns null. Ties keep the earlier entry, and
            // an Accept entry with q=0 still scores 0 and beats unmatched types.
            double bestScore = -2;
            for (int i = 0; i < len; i++)
            {
                double thisScore = -1;
                var h = request.Headers.Accept.FirstOrDefault(x => x.MediaType == methodSupportedMediaTypes[i]);
                if (h != null)
                {
                    thisScore = h.Quality.HasValue ? (double)h.Quality.Value : 1;
                }
                if(thisScore > bestScore)
                {
                    bestScore = thisScore;
                    bestMatch = methodSupportedMediaTypes[i];
                }
            }

            return bestMatch;
        }
    }

}
