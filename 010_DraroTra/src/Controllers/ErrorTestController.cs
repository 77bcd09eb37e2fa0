using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;

namespace DraroTra.Controllers
{
    [RoutePrefix( "ErrorTest" )]
    public class ErrorTestController : ApiController
    {
        /// <summary>
        /// Send a status code. 
        /// Codes 300 through 303, 306 and 307 are answered as a redirect to /models.
        /// </summary>
        /// <param name="code">Integer code in the range 100 to 599</param>
        /// <returns></returns>
        [HttpGet]
        [HttpPost]
        [HttpPut]
        [Route( "{code}" )]
        [EnableCors( "*", "*", "*", "ETag" )]
        public HttpResponseMessage ThrowHttpStatusCode( string code )
        {
            HttpStatusCode eCode = HttpStatusCode.BadRequest;
            // Enum.TryParse accepts member names such as "NotFound" as well as numbers, and any
            // integer parses even if it has no named member, so values outside 100-599 are not
            // rejected here.
            if( Enum.TryParse( code, out eCode ) )
            {
                var response = new HttpResponseMessage( eCode );
                // The 300-303 and 306-307 checks stand for 300, 301, 302, 303, 306 and 307, so
                // those get a Location header; 304 and 305 fall through as bare responses.
                if( (int)eCode >= 300 && (int)eCode <= 303 || (int)eCode >= 306 && (int)eCode <= 307 ) // 304 and 305 are not redirects
                {
                    response.Headers.Add( "Location", "/models" );
                    response.Content = new StringContent( "<p>redirected</p>", Encoding.UTF8, "text/html" );
                }
                return response;
            }
            else
            {
                return new HttpResponseMessage( HttpStatusCode.BadRequest );
            }
        }

        /// <summary>
        /// Raise an exception for logging 
        /// </summary>
        /// <param name="request">The incoming request</param>
        /// <returns></returns>
        [HttpGet]
        [HttpPost]
        [Route( "Internal" )]
        [EnableCors( "*", "*", "*", "ETag" )]
        public HttpResponseMessage RaiseAnException( HttpRequestMessage request )
        {
            var response = new HttpResponseMessage( HttpStatusCode.OK );
            // The exception propagates to the Web API pipeline, which yields a 500; the response
            // built above is never returned.
            throw new Exception( "test" );
        }
    }
}
