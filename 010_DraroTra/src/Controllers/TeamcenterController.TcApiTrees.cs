/*
 * Three GET endpoints fetch Teamcenter data for the signed-in user and stream it back unchanged.
 * Each runs the same gates in order: a global availability flag, then a database lookup of the
 * user's block-list entry and mapped Teamcenter user id, returning 403 if either check fails. The
 * ObjectData endpoint also resolves a server definition by id and gets a session for its site URL
 * before calling the helper. The two ptme endpoints call GetNodeFromTeamcenter directly, one
 * passing null and one passing the route uid. Every helper call fills a MemoryStream and reports
 * content type, status and message through ref parameters, which the endpoint turns into the
 * response.
 */
using Microsoft.AspNet.Identity;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using DraroTra.EFContext.Application;

namespace DraroTra.Controllers
{
	/// <summary>
	/// Exposes Teamcenter functions "Experience Everywhere" requires.
	/// </summary>
	public partial class TeamcenterController : ApiController
	{
		// GET Teamcenter/Servers/<tcServerId>/ObjectData/<uid>
		[HttpGet]
		[Route("Servers/{tcServerId}/ObjectData/{uid}")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ReturnTeamcenterTreeNodeFromTcApi(HttpRequestMessage request, string tcServerId, string uid)
		{
			// When the flag is false, the endpoint returns a bare 404 before touching the
			// database. By status alone, this looks the same as an unknown route.
			if (Global.TeamcenterApiAvailable == false)
			{
				return new HttpResponseMessage(HttpStatusCode.NotFound);
			}

			if (Request.Headers.Accept != null)
			{
				var format = Request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
			}
			var pairs = request.GetQueryNameValuePairs().ToArray();

			string userId = User.Identity.GetUserId();
			bool isAllowed = false;
			string tcUserId = null;
			// One short-lived context serves both lookups. The block list denies access: any row
			// for this user refuses them. FirstOrDefault takes one mapped Teamcenter id if several
			// rows exist, and with no ordering, which one is not fixed.
			using (ApplicationDbContext context = new ApplicationDbContext())
			{
				isAllowed = context.TeamcenterUserBlocklist.Where(a => a.UserId == userId).Any() == false;
				tcUserId = context.TeamcenterUserIds.Where(a => a.UserId == userId).Select(a => a.TcUserId).FirstOrDefault();
			}
			// The block list is checked first, so a blocked user with no mapping gets the "lacks
			// access" message rather than the missing-id one.
			if (isAllowed == false)
			{
				var response = new HttpResponseMessage(HttpStatusCode.Forbidden);
				response.Content = new StringContent("Current user lacks access", Encoding.UTF8);
				return response;
			}
			if (tcUserId == null)
			{
				var response = new HttpResponseMessage(HttpStatusCode.Forbidden);
				response.Content = new StringContent("No CDSID found for current user", Encoding.UTF8);
				return response;
			}

			DraroTra.EFModels.Teamcenter.TeamcenterServerDefinition serverDefinition = null;
			// This is a separate context from the user lookups. tcServerId must equal a
			// definition's Id exactly, or the request ends with 404.
			using (ApplicationDbContext context = new ApplicationDbContext())
			{
				serverDefinition = context.TeamcenterServerDefinitions.Where(a => a.Id == tcServerId).FirstOrDefault();
			}
			if (serverDefinition == null)
			{
				var response = new HttpResponseMessage(HttpStatusCode.NotFound);
				response.Content = new StringContent("No Teamcenter server definition found for given id", Encoding.UTF8);
				return response;
			}

			// The session is requested by the definition's SiteUrl alone, without reference to the
			// user or tcServerId. The user's identity reaches Teamcenter only as tcUserId in the
			// next call.
			Logic.TcSession session = Logic.TeamcenterSessionManager.Instance.GetOrCreateSessionForSiteOnTcApiServer(serverDefinition.SiteUrl);
			if (session == null)
			{
				string msg = "Failed to establish session with Teamcenter server. The server could be offline or our configuration (URL & credentials) invalid.";
				// In this method, only a session failure writes a usage log entry. The earlier 403
				// and 404 exits return without logging.
				Logic.UsageLogHelper.AddUsageLogEntry("Teamcenter", "GetObjectData", true, (int)Logic.LogSeverity.Error, userId, msg);
				HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
				response.Content = new StringContent(msg, Encoding.UTF8);
				return response;
			}
			
			// The helper writes the payload into dataStream and reports back through the ref
			// values. If it leaves them untouched, they stay at OK, null and null.
			MemoryStream dataStream = new MemoryStream();
			MediaTypeHeaderValue contentType = null;
			HttpStatusCode statusCode = HttpStatusCode.OK;
			string responseMsg = null;
			bool isSucess = Logic.TeamcenterHelper.RequestObjectDataFromTcApiServer(session.Id, uid, tcUserId, dataStream, ref contentType, ref statusCode, ref responseMsg);

			HttpResponseMessage finalResponse = null;
			if (isSucess == true)
			{
				// StreamContent sends from the stream's current position, so the stream is rewound
				// after the helper writes. Without this, a stream left at its end would produce an
				// empty body. The response content then owns the stream.
				dataStream.Position = 0;
				finalResponse = new HttpResponseMessage(HttpStatusCode.OK);
				finalResponse.Content = new StreamContent(dataStream);
				finalResponse.Content.Headers.ContentType = contentType;
			}
			else
			{
				// The failure status comes from the helper. If the helper returned false without
				// setting it, the client receives 200 OK with no body.
				finalResponse = new HttpResponseMessage(statusCode);
				// A body is attached only when the helper supplied a message. Otherwise the error
				// response carries just its status.
				if (responseMsg != null)
				{
					finalResponse.Content = new StringContent(responseMsg, Encoding.UTF8);
				}
			}
			return finalResponse;
		}

		// GET Teamcenter/Api/ptme
		[HttpGet]
		[Route("Api/ptme")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ReturnPtmetreeFromTcApi(HttpRequestMessage request)
		{
			if (Global.TeamcenterApiAvailable == false)
			{
				return new HttpResponseMessage(HttpStatusCode.NotFound);
			}

			// The gates below repeat the ObjectData endpoint, reading headers from the request
			// parameter rather than the controller's Request property.
			if (request.Headers.Accept != null)
			{
				var format = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
			}
			var pairs = request.GetQueryNameValuePairs().ToArray();

			string userId = User.Identity.GetUserId();
			bool isAllowed = false;
			string tcUserId = null;
			using (ApplicationDbContext context = new ApplicationDbContext())
			{
				isAllowed = context.TeamcenterUserBlocklist.Where(a => a.UserId == userId).Any() == false;
				tcUserId = context.TeamcenterUserIds.Where(a => a.UserId == userId).Select(a => a.TcUserId).FirstOrDefault();
			}
			if (isAllowed == false)
			{
				var response = new HttpResponseMessage(HttpStatusCode.Forbidden);
				response.Content = new StringContent("Current user lacks access", Encoding.UTF8);
				return response;
			}
			if (tcUserId == null)
			{
				var response = new HttpResponseMessage(HttpStatusCode.Forbidden);
				response.Content = new StringContent("No CDSID found for current user", Encoding.UTF8);
				return response;
			}

			// No server definition or session step happens here. The helper receives only a node
			// uid and the Teamcenter user id.
			MemoryStream dataStream = new MemoryStream();
			MediaTypeHeaderValue contentType = null;
			HttpStatusCode statusCode = HttpStatusCode.OK;
			string responseMsg = null;
			// Passing null as the uid is the only difference from the node endpoint below.
			bool isSucess = Logic.TeamcenterHelper.GetNodeFromTeamcenter(null, tcUserId, dataStream, ref contentType, ref statusCode, ref responseMsg);

			HttpResponseMessage finalResponse = null;
			if (isSucess == true)
			{
				dataStream.Position = 0;
				finalResponse = new HttpResponseMessage(HttpStatusCode.OK);
				finalResponse.Content = new StreamContent(dataStream);
				finalResponse.Content.Headers.ContentType = contentType;
			}
			else
			{
				finalResponse = new HttpResponseMessage(statusCode);
				if (responseMsg != null)
				{
					finalResponse.Content = new StringContent(responseMsg, Encoding.UTF8);
				}
			}
			return finalResponse;
		}

		// GET Teamcenter/Api/ptme/{uid}
		[HttpGet]
		[Route("Api/ptme/{uid}")]
		[EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
		public HttpResponseMessage ReturnPtmetreeNodeFromTcApi(HttpRequestMessage request, string uid)
		{
			if (Global.TeamcenterApiAvailable == false)
			{
				return new HttpResponseMessage(HttpStatusCode.NotFound);
			}

			if (request.Headers.Accept != null)
			{
				var format = request.Headers.Accept.Where(a => a.MediaType == "application/json").Any();
			}
			var pairs = request.GetQueryNameValuePairs().ToArray();

			string userId = User.Identity.GetUserId();
			bool isAllowed = false;
			string tcUserId = null;
			using (ApplicationDbContext context = new ApplicationDbContext())
			{
				isAllowed = context.TeamcenterUserBlocklist.Where(a => a.UserId == userId).Any() == false;
				tcUserId = context.TeamcenterUserIds.Where(a => a.UserId == userId).Select(a => a.TcUserId).FirstOrDefault();
			}
			if (isAllowed == false)
			{
				var response = new HttpResponseMessage(HttpStatusCode.Forbidden);
				response.Content = new StringContent("Current user lacks access", Encoding.UTF8);
				return response;
			}
			if (tcUserId == null)
			{
				var response = new HttpResponseMessage(HttpStatusCode.Forbidden);
				response.Content = new StringContent("No CDSID found for current user", Encoding.UTF8);
				return response;
			}

			MemoryStream dataStream = new MemoryStream();
			MediaTypeHeaderValue contentType = null;
			HttpStatusCode statusCode = HttpStatusCode.OK;
			string responseMsg = null;
			// This is the same flow as the parameterless ptme endpoint, except that the uid from
			// the route is passed through unchanged instead of null.
			bool isSucess = Logic.TeamcenterHelper.GetNodeFromTeamcenter(uid, tcUserId, dataStream, ref contentType, ref statusCode, ref responseMsg);

			HttpResponseMessage finalResponse = null;
			if (isSucess == true)
			{
				// The rewind is needed here for the same reason as above: without it, the body
				// would start wherever the helper stopped writing.
				dataStream.Position = 0;
				finalResponse = new HttpResponseMessage(HttpStatusCode.OK);
				finalResponse.Content = new StreamContent(dataStream);
				finalResponse.Content.Headers.ContentType = contentType;
			}
			else
			{
				finalResponse = new HttpResponseMessage(statusCode);
				if (responseMsg != null)
				{
					finalResponse.Content = new StringContent(responseMsg, Encoding.UTF8);
				}
			}
			return finalResponse;
		}
	}
}
