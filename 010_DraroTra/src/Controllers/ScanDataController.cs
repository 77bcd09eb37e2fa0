/*
 * Serves the ScanData routes by passing each call on to NonProcController. Each action builds a
 * fresh NonProcController, rewrites the request URI so the path starts with "/NonProc" in place of
 * its first segment, and hands the same request object on. The list and external-directory actions
 * also rewrite the query so DataType is always ScanData. Scheme, host, port and other query
 * parameters carry over unchanged, and Refresh forwards the request untouched.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using DraroTra.Logic;
using DraroTra.Models;
using System.Web;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Every route sits under "ScanData"; several share a template and differ only by verb, so ""
    /// serves the GET list, POST upload, PUT EditMany and DELETE.
    /// </summary>
    [RoutePrefix("ScanData")]
    public class ScanDataController : ApiController
    {
        [RouteAttribute("")]
        [HttpGet]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ReturnScanDataFileList(HttpRequestMessage request)
        {
            var p = new NonProcController();

            string queryString = request.RequestUri.Query;
            // For a bare "/ScanData" the segments are "/" and "ScanData", so Skip(2) leaves
            // nothing and the path becomes "/NonProc".
            string nonprocpath = "/NonProc" + string.Join("", request.RequestUri.Segments.Skip(2));

            var newQuery = "";
            if (!string.IsNullOrWhiteSpace(queryString))
            {
                // The lazy first group and the single separator capture make the match land on the
                // first DataType parameter, whose value of one or more non-& characters is
                // replaced while the rest is kept. For example, "?a=1&DataType=Raw&b=2" becomes
                // "?a=1&DataType=ScanData&b=2". Case is ignored, so "datatype=raw" is rewritten
                // too.
                var fixer = new Regex(@"^(.*?)([?|&])(DataType=[^&]+)(.*)$", RegexOptions.IgnoreCase);
                var match = fixer.Match(queryString);
                if (match.Success)
                {
                    newQuery = match.Groups[1].Value + match.Groups[2].Value + "DataType=ScanData" + match.Groups[4].Value;
                }
                else
                {
                    // A query with no matching DataType, including "DataType=" with an empty
                    // value, gets the parameter appended, so "?a=1" becomes
                    // "?a=1&DataType=ScanData".
                    newQuery = queryString + "&DataType=ScanData";
                }
            }
            else
            {
                // Uri.Query is empty when the URI has no query, so this gives
                // "?DataType=ScanData"; the leading "?" lets UriBuilder take the value as a query.
                newQuery = queryString + "?DataType=ScanData";
            }

            // The request itself is mutated, so NonProcController sees the rewritten path and
            // query and the ScanData URI is not kept.
            request.RequestUri = new UriBuilder(request.RequestUri.Scheme, request.RequestUri.Host, request.RequestUri.Port, nonprocpath, newQuery).Uri;
            return p.ReturnNonProcFileList(request);
        }

        [RouteAttribute("{id}")]
        [HttpGet, HttpHead]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ReturnScanDataFile(string id, HttpRequestMessage request)
        {
            var p = new NonProcController();
            // A slash follows "/NonProc", so "/ScanData/abc" becomes "/NonProc/abc".
            var nonprocpath = "/NonProc/" + string.Join("", request.RequestUri.Segments.Skip(2));
            // The query is forwarded as is, so single-file GET and HEAD do not force DataType to
            // ScanData.
            var query = request.RequestUri.Query;
            request.RequestUri = new UriBuilder(request.RequestUri.Scheme, request.RequestUri.Host, request.RequestUri.Port, nonprocpath, query).Uri;
            return p.ReturnNonProcFile(id, request);
        }

        [RouteAttribute("")]
        [RouteAttribute("upload")]
        [HttpPost]
        [EnableCors("*", "*", "*", "ETag")]
        public async Task<HttpResponseMessage> ReceiveScanDataFile(System.Net.Http.HttpRequestMessage request)
        {
            var p = new NonProcController { ControllerContext = ControllerContext }; // the upload reads the controller's Request
            var nonprocpath = "/NonProc/" + string.Join("", request.RequestUri.Segments.Skip(2));
            var query = request.RequestUri.Query;
            request.RequestUri = new UriBuilder(request.RequestUri.Scheme, request.RequestUri.Host, request.RequestUri.Port, nonprocpath, query).Uri;
            return await p.ReceiveNonProcFile(request);
        }

        [RouteAttribute("{id}")]
        [HttpPut]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage Edit(string id, HttpRequestMessage request)
        {
            var p = new NonProcController();
            var nonprocpath = "/NonProc/" + string.Join("", request.RequestUri.Segments.Skip(2));
            var query = request.RequestUri.Query;
            request.RequestUri = new UriBuilder(request.RequestUri.Scheme, request.RequestUri.Host, request.RequestUri.Port, nonprocpath, query).Uri;
            return p.Edit(id, request);
        }

        [RouteAttribute("")]
        [HttpPut]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage EditMany(HttpRequestMessage request)
        {
            var p = new NonProcController();
            // The collection routes join without a slash, mapping a bare "/ScanData" to
            // "/NonProc", and pass the query on unchanged without forcing DataType.
            var nonprocpath = "/NonProc" + string.Join("", request.RequestUri.Segments.Skip(2));
            var query = request.RequestUri.Query;
            request.RequestUri = new UriBuilder(request.RequestUri.Scheme, request.RequestUri.Host, request.RequestUri.Port, nonprocpath, query).Uri;
            return p.EditMany(request);
        }

        [HttpGet]
        [RouteAttribute("ScanDataFileProperties/{id}")]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage RetrieveScanDataFileProperties(string id, HttpRequestMessage request)
        {
            var p = new NonProcController();
            // ".../ScanData/ScanDataFileProperties/x" becomes "/NonProc/ScanDataFileProperties/x",
            // keeping the sub-route name.
            var nonprocpath = "/NonProc/" + string.Join("", request.RequestUri.Segments.Skip(2));
            var query = request.RequestUri.Query;
            request.RequestUri = new UriBuilder(request.RequestUri.Scheme, request.RequestUri.Host, request.RequestUri.Port, nonprocpath, query).Uri;
            return p.RetrieveNonProcFileProperties(id, request);
        }

        [RouteAttribute("RescanExternalDirectories")]
        [HttpPost]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage Refresh(HttpRequestMessage request)
        {
            // No rewrite happens here, so NonProcController receives the ScanData path and query
            // exactly as sent.
            var p = new NonProcController();
            return p.Refresh(request);
        }

        [RouteAttribute("ExternalDirectories")]
        [HttpGet]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ReturnScanDataExternalDirList(HttpRequestMessage request)
        {
            var p = new NonProcController();
            string queryString1 = request.RequestUri.Query;
            // The query rewrite matches the one in ReturnScanDataFileList, so external directory
            // listings are also forced to DataType=ScanData.
            string nonprocpath1 = "/NonProc/" + string.Join("", request.RequestUri.Segments.Skip(2));

            var newQuery1 = "";
            if (!string.IsNullOrWhiteSpace(queryString1))
            {
                var fixer = new Regex(@"^(.*?)([?|&])(DataType=[^&]+)(.*)$", RegexOptions.IgnoreCase);
                var match = fixer.Match(queryString1);
                if (match.Success)
                {
                    newQuery1 = match.Groups[1].Value + match.Groups[2].Value + "DataType=ScanData" + match.Groups[4].Value;
                }
                else
                {
                    newQuery1 = queryString1 + "&DataType=ScanData";
                }
            }
            else
            {
                newQuery1 = queryString1 + "?DataType=ScanData";
            }

            // ".../ScanData/ExternalDirectories" becomes "/NonProc/ExternalDirectories" with the
            // forced query.
            request.RequestUri = new UriBuilder(request.RequestUri.Scheme, request.RequestUri.Host, request.RequestUri.Port, nonprocpath1, newQuery1).Uri;
            return p.ReturnNonProcExternalDirList(request);
        }

        [RouteAttribute("")]
        [HttpDelete]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage DeleteScanDataFiles(HttpRequestMessage request)
        {
            var p = new NonProcController();
            var nonprocpath = "/NonProc" + string.Join("", request.RequestUri.Segments.Skip(2));
            var query = request.RequestUri.Query;
            request.RequestUri = new UriBuilder(request.RequestUri.Scheme, request.RequestUri.Host, request.RequestUri.Port, nonprocpath, query).Uri;
            // The route has no id segment, so the query and body are forwarded exactly as received
            // for NonProcController to interpret.
            return p.DeleteNonProcFiles(request);
        }

    }
}
