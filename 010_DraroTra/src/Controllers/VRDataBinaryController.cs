/*
 * Serves the "BinaryModels" Web API routes and adds helpers for multipart uploads. Each controller
 * action creates a new VRDataController and forwards its route values and the current Request to
 * it, and returns that controller's response. The helpers work on multipart input: one provider
 * builds a local file name from the part's Content-Disposition header, and another wraps each
 * part's stream in a ThrottledStream. A buffer policy selector turns off input buffering only for
 * routes whose controller value is "uploading".
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Data.SQLite;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Net.Http.Headers;
using DraroTra.Logic;
using DraroTra.Logic.AccountManagement;
using DraroTra.Logic.InputModelParts;
using Microsoft.Web.Administration;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Names each saved multipart part from its Content-Disposition header, with a dated fallback
    /// when no usable name is present.
    /// </summary>
    public class CustomMultipartFormDataStreamProvider : MultipartFormDataStreamProvider
    {
        public CustomMultipartFormDataStreamProvider(string path) : base(path) { }

        /// <summary>
        /// Checks three sources in order: the parsed FileNameStar, then a raw "filename*" parameter
        /// (matched case-insensitively) decoded with WebApiHelper.DecodeRfc5987, then plain
        /// FileName. The first one found wins and has quotes, apostrophes and spaces trimmed from
        /// both ends.
        /// </summary>
        public override string GetLocalFileName(HttpContentHeaders headers)
        {

            string fileName = null;
            if (headers.ContentDisposition != null)
            {
                if (headers.ContentDisposition.FileNameStar != null)
                {
                    fileName = headers.ContentDisposition.FileNameStar.Trim(new char[] { '\'', '"', ' ' });
                }
                else if (headers.ContentDisposition.Parameters.Where(a => String.Compare(a.Name, "filename*", true) == 0).Any())
                {
                    fileName =
                        WebApiHelper.DecodeRfc5987(
                            headers.ContentDisposition.Parameters.Where(a => String.Compare(a.Name, "filename*", true) == 0).Select(a => a.Value)
                                .FirstOrDefault()).Trim(new char[] { '\'', '"', ' ' });
                }
                else if (headers.ContentDisposition.FileName != null)
                {
                    fileName = headers.ContentDisposition.FileName.Trim(new char[] { '\'', '"', ' ' });
                }
            }

            if (fileName != null)
            {
                // Keeps only characters from 32 to 127 and turns every other character into an
                // underscore. For example, "Modèle.jt" becomes "Mod_le.jt" because 'è' is 232.
                fileName = string.Join("", fileName.Select(a => (32 <= (short)a) && ((short)a < 128) ? a : '_').ToArray());
            }

            // The fallback is used when there is no header, no name in any source, or a name that
            // is empty or all whitespace. Its date part uses the short date pattern of the current
            // culture.
            string generatedFileName = "NoName_" + DateTime.Now.ToString("d");
            if (!String.IsNullOrWhiteSpace(fileName))
                generatedFileName = fileName;

            int scanpathoffset = 245;
            // The name always passes through WebApiHelper.MakeValidWindowsFileName with the offset
            // above before it is returned, whether it came from the header or from the fallback.
            generatedFileName = WebApiHelper.MakeValidWindowsFileName(generatedFileName, scanpathoffset);
            return generatedFileName;
        }
    }

    /// <summary>
    /// Saves parts like the base provider, but every part stream is wrapped so writes go through a
    /// ThrottledStream at the configured rate.
    /// </summary>
    public class ThrottledMultipartFormDataStreamProvider : MultipartFormDataStreamProvider
    {
        private int _bytesPerSec;

        public ThrottledMultipartFormDataStreamProvider(string path, int bytesPerSec) : base(path)
        {
            this._bytesPerSec = bytesPerSec;
        }
        /// <summary>
        /// Same as the other constructor, but also passes bufferSize to the base provider.
        /// </summary>
        public ThrottledMultipartFormDataStreamProvider(string path, int bytesPerSec, int bufferSize) : base(path, bufferSize)
        {
            this._bytesPerSec = bytesPerSec;
        }


        public override System.IO.Stream GetStream(HttpContent parent, System.Net.Http.Headers.HttpContentHeaders headers)
        {
            // The base stream is still created first, so file placement stays as the base class
            // decides. Only the wrapper is added.
            return new ThrottledStream(base.GetStream(parent, headers), this._bytesPerSec);
        }

    }

    /// <summary>
    /// Decides per request whether Web API buffers the request body before the action runs.
    /// </summary>
    public class NoBufferPolicySelector : System.Web.Http.WebHost.WebHostBufferPolicySelector
    {
        public override bool UseBufferedInputStream(object hostContext)
        {
            // returning false means we are in charge of consuming the input stream
            System.Web.HttpContextBase ctx = hostContext as System.Web.HttpContextBase;
            // Only routes whose controller value is "uploading" skip input buffering; every other
            // request keeps the default buffered input. A route with no controller value is
            // treated as not matching.
            if (ctx != null && string.Equals(Convert.ToString(ctx.Request.RequestContext.RouteData.Values["controller"]), "uploading", StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            // for other requests, let's just do the default (which is to buffer the input stream)
            return true;
        }
        /// <summary>
        /// Output buffering is left to the base selector for every response.
        /// </summary>
        public override bool UseBufferedOutputStream(HttpResponseMessage response)
        {
            return base.UseBufferedOutputStream(response);
        }
    }

    

    /// <summary>
    /// A thin facade over VRDataController. CORS accepts any origin, header and method, and exposes
    /// ETag so browser clients can read it.
    /// </summary>
    [RoutePrefix("BinaryModels")]
    public class VRDataBinaryController : ApiController
    {
        [HttpGet]
        [Route("")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnVrFileList()
        {
            VRDataController innercontroller = new VRDataController();
            return innercontroller.ReturnVrFileList(Request);
        }


        /// <summary>
        /// Forwards the raw id string from the route without checking it.
        /// </summary>
        [HttpGet]
        [Route("{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnVrFile(string id)
        {
            VRDataController innercontroller = new VRDataController();
            return innercontroller.ReturnVrFile(id, Request);
        }

        [HttpGet]
        [Route("{id}/{instance}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnVRFileData(string id, string instance)
        {
            VRDataController innercontroller = new VRDataController();
            return innercontroller.ReturnVRFileData(id, instance, Request);
        }

        /// <summary>
        /// The part name comes from the route and goes unchanged to ReturnVRFileDataForPart,
        /// together with the model id.
        /// </summary>
        [HttpGet]
        [Route("{modelId}/part/{name}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnVRFileDataForPart(string modelId, String name)
        {
            VRDataController innercontroller = new VRDataController();
            return innercontroller.ReturnVRFileDataForPart(modelId, name, Request);
        }

        [HttpGet]
        [Route("{modelId}/partinstance/{name}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnVRFileDataForPartInstance(string modelId, String name)
        {
            VRDataController innercontroller = new VRDataController();
            return innercontroller.ReturnVRFileDataForPartInstance(modelId, name, Request);
        }

        [HttpGet]
        [Route("{modelId}/RendererRecommendations")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnRenderRecoomandationsForModel(string modelId)
        {
            VRDataController innercontroller = new VRDataController();
            return innercontroller.ReturnRenderRecommendationsForModel(modelId, Request);
        }
        
        /// <summary>
        /// Asynchronous upload endpoint. The request body is read only inside ReceiveInputData,
        /// which receives the current Request.
        /// </summary>
        [HttpPost]
        [Route("Upload")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public async Task<HttpResponseMessage> ReceiveJtData()
        {

            VRDataController innercontroller = new VRDataController();
            // The await keeps this action pending until the inner controller has finished
            // consuming the upload.
            return await innercontroller.ReceiveInputData(Request);
            
        }

        /// <summary>
        /// Accepts both DELETE and POST. The route has no parameters, so the only input passed on
        /// is the Request itself.
        /// </summary>
        [HttpDelete]
        [HttpPost]
        [Route("DeleteModel")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteVrFile()
        {
            VRDataController innercontroller = new VRDataController();
            return innercontroller.DeleteVrFile(Request);
        }


    }

}
