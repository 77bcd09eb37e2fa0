/*
 * Keeps an in-memory cache of API-server sessions, one per site URL, and keeps it in step with a
 * remote HTTP API. The cache is read from the server with a GET and added to with a POST, and both
 * results are merged into the same list by a case-insensitive site-URL match. The get-or-create
 * path refreshes the cache first and searches it. If no session exists, it looks up the site's FSC
 * settings in the application database and asks the server to create one. Every read and write of
 * the shared list happens under one lock.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace DraroTra.Logic
{
    /// <summary>
    /// Holds one session's data. Only Id, SiteUrl, UseFsc and FscUrl are filled from server JSON.
    /// </summary>
    public class TcSession
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SiteUrl { get; set; }
        public bool UseFsc { get; set; }
        public string FscUrl { get; set; }
    }

    public class TeamcenterSessionManager
    {
        /// <summary>
        /// Lazy&lt;T&gt; builds the shared instance on first access to Instance, and its default
        /// mode is thread-safe.
        /// </summary>
        private static readonly Lazy<TeamcenterSessionManager> lazy = new Lazy<TeamcenterSessionManager>(() => new TeamcenterSessionManager());

        public static TeamcenterSessionManager Instance { get { return lazy.Value; } }

        /// <summary>
        /// Base address for the "/api/Sessions" endpoint, read once from app settings when the
        /// instance is built.
        /// </summary>
        private string _tcApiServerUrl = null;

        /// <summary>
        /// The session cache. At most one entry is kept per site URL, compared case-insensitively,
        /// because the merge steps update an existing entry rather than add a second one.
        /// </summary>
        private List<TcSession> _sessions = null;

        /// <summary>
        /// Guards every access to _sessions, since the cache may be merged and searched from
        /// several threads.
        /// </summary>
        private readonly object _sessionLock = new object();

        public TeamcenterSessionManager()
        {
            _tcApiServerUrl = System.Configuration.ConfigurationManager.AppSettings["Lanromex_TeamcenterApiServerUrl"];
            _sessions = new List<TcSession>();
        }

        /// <summary>
        /// Reads the cache under _sessionLock. Returns null when no session matches the site URL.
        /// </summary>
        public string FindSessionIdBySiteUrl( string siteUrl )
        {
            lock( _sessionLock )
            {
                return( _sessions.Where( a => string.Compare( a.SiteUrl, siteUrl, true ) == 0 ).Select( a => a.Id ).FirstOrDefault() );
            }
        }

        /// <summary>
        /// Fetches the server's session list and merges each entry into the cache. A failed status,
        /// a read timeout or a non-JSON media type leaves the cache unchanged.
        /// </summary>
        public bool GetSessionsFromTcApiServer()
        {
            bool bResult = false;

            string endpointUrl = string.Format( "{0}/api/Sessions", _tcApiServerUrl );
            string sourceHint = "Teamcenter API";
            int httpTimeoutSeconds = 30;
            // TryParse sets the value to 0 when it fails, so a missing, non-numeric or
            // non-positive setting falls back to 30. For example, "45" gives 45, and the read wait
            // below becomes 45000 ms.
            if( !int.TryParse( System.Configuration.ConfigurationManager.AppSettings["HttpTimeoutSeconds"], out httpTimeoutSeconds ) || httpTimeoutSeconds <= 0 ) { httpTimeoutSeconds = 30; }

            var request = new HttpRequestMessage(HttpMethod.Get, endpointUrl);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var response = WebApiHelper.SendHttpRequestRecordErrorToLog( Global.HttpClient, request, httpTimeoutSeconds, sourceHint );
            if( response.IsSuccessStatusCode == true )
            {
                var contentStream = response.Content.ReadAsStreamAsync();
                // The content stream read is bounded by the same timeout, converted to
                // milliseconds.
                if( contentStream.Wait( httpTimeoutSeconds * 1000 ) == false )
                {
                    return( false ); // Timeout
                }

                JArray array = null;
                var type = response.Content.Headers.ContentType;

                if( type.MediaType == "application/json" )
                {
                    using( StreamReader streamReader = new StreamReader( contentStream.Result ) )
                    {
                        using( Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader( streamReader ) )
                        {
                            array = JArray.Load( reader );
                        }
                    }
                }

                if( array != null )
                {
                    foreach( JObject jObj in array.Children<JObject>() )
                    {
                        // Property names are matched case-insensitively and the first match wins.
                        // A missing property gives null for strings and false for UseFsc.
                        TcSession session = new TcSession()
                        {
                            Id = jObj.Properties().Where( a => string.Compare( a.Name, "SessionId", true ) == 0 ).Select( a => a.Value.Value<string>() ).FirstOrDefault(),
                            SiteUrl = jObj.Properties().Where( a => string.Compare( a.Name, "SiteUrl", true ) == 0 ).Select( a => a.Value.Value<string>() ).FirstOrDefault(),
                            UseFsc = jObj.Properties().Where( a => string.Compare( a.Name, "UseFsc", true ) == 0 ).Select( a => a.Value.Value<bool>() ).FirstOrDefault(),
                            FscUrl = jObj.Properties().Where( a => string.Compare( a.Name, "FscUrl", true ) == 0 ).Select( a => a.Value.Value<string>() ).FirstOrDefault(),
                        };

                        // Merge keyed by site URL. An existing entry is changed in place, so any
                        // caller already holding that object sees the new Id and FSC values.
                        lock( _sessionLock )
                        {
                            var sessionFound = _sessions.Where( a => string.Compare( a.SiteUrl, session.SiteUrl, true ) == 0 ).FirstOrDefault();
                            if( sessionFound == null )
                            {
                                _sessions.Add( session );
                            }
                            else
                            {
                                sessionFound.Id = session.Id;
                                sessionFound.UseFsc = session.UseFsc;
                                sessionFound.FscUrl = session.FscUrl;
                            }
                        }
                    }
                }
            }
            return( bResult );
        }

        /// <summary>
        /// Asks the server to create a session for the site and returns the parsed response, after
        /// merging it into the cache. It returns null on a failed status, a read timeout, or a
        /// response that is not JSON.
        /// </summary>
        public TcSession CreateSessionOnTcApiServer( string siteUrl, bool useFsc, string fscUrl )
        {
            TcSession session = null;

            string endpointUrl = string.Format( "{0}/api/Sessions", _tcApiServerUrl );
            string sourceHint = "Teamcenter API";
            int httpTimeoutSeconds = 30;
            if( !int.TryParse( System.Configuration.ConfigurationManager.AppSettings["HttpTimeoutSeconds"], out httpTimeoutSeconds ) || httpTimeoutSeconds <= 0 ) { httpTimeoutSeconds = 30; }

            // Request body with the same property names that the response parsing reads back.
            var jsonObj = new JObject
            {
                { "SiteUrl", siteUrl },
                { "UseFsc", useFsc },
                { "FscUrl", fscUrl },
            };

            string payload = jsonObj.ToString();

            var request = new HttpRequestMessage(HttpMethod.Post, endpointUrl );
            request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            var response = WebApiHelper.SendHttpRequestRecordErrorToLog( Global.HttpClient, request, httpTimeoutSeconds, sourceHint );
            if( response.IsSuccessStatusCode == true )
            {
                var contentStream = response.Content.ReadAsStreamAsync();
                if( contentStream.Wait( httpTimeoutSeconds * 1000 ) == false )
                {
                    return( null ); // Timeout
                }

                var type = response.Content.Headers.ContentType;
                JObject jsonObjResp = null;

                if( type.MediaType == "application/json" )
                {
                    using( StreamReader streamReader = new StreamReader( contentStream.Result ) )
                    {
                        using( Newtonsoft.Json.JsonTextReader reader = new Newtonsoft.Json.JsonTextReader( streamReader ) )
                        {
                            jsonObjResp = JObject.Load( reader );
                        }
                    }
                }

                if( jsonObjResp != null )
                {
                    // The returned session is built from the response, not from the arguments, so
                    // the cache holds the values the server reports.
                    session = new TcSession()
                    {
                        Id = jsonObjResp.Properties().Where( a => string.Compare( a.Name, "SessionId", true ) == 0 ).Select( a => a.Value.Value<string>() ).FirstOrDefault(),
                        SiteUrl = jsonObjResp.Properties().Where( a => string.Compare( a.Name, "SiteUrl", true ) == 0 ).Select( a => a.Value.Value<string>() ).FirstOrDefault(),
                        UseFsc = jsonObjResp.Properties().Where( a => string.Compare( a.Name, "UseFsc", true ) == 0 ).Select( a => a.Value.Value<bool>() ).FirstOrDefault(),
                        FscUrl = jsonObjResp.Properties().Where( a => string.Compare( a.Name, "FscUrl", true ) == 0 ).Select( a => a.Value.Value<string>() ).FirstOrDefault(),
                    };

                    // Same merge rule as in GetSessionsFromTcApiServer. If the site is already
                    // cached, the updated entry is left in the cache, but the newly built object
                    // is the one returned.
                    lock( _sessionLock )
                    {
                        var sessionFound = _sessions.Where( a => string.Compare( a.SiteUrl, session.SiteUrl, true ) == 0 ).FirstOrDefault();
                        if( sessionFound == null )
                        {
                            _sessions.Add( session );
                        }
                        else
                        {
                            sessionFound.Id = session.Id;
                            sessionFound.UseFsc = session.UseFsc;
                            sessionFound.FscUrl = session.FscUrl;
                        }
                    }
                }
            }
            return( session );
        }

        /// <summary>
        /// Returns the cached session for the site after refreshing the cache from the server. If
        /// none is found, it creates one using the site's database definition. It returns null when
        /// there is no definition or when creation fails.
        /// </summary>
        public TcSession GetOrCreateSessionForSiteOnTcApiServer( string siteUrl )
        {
            // The refresh comes first so that sessions made elsewhere are found before a new one
            // is requested.
            TeamcenterSessionManager.Instance.GetSessionsFromTcApiServer();

            // Searched under _sessionLock, like FindSessionIdBySiteUrl.
            TcSession result;
            lock( _sessionLock )
            {
                result = _sessions.Where( a => string.Compare( a.SiteUrl, siteUrl, true ) == 0 ).FirstOrDefault();
            }
            if( result != null )
            {
                // The object returned here is the cache entry itself, so a later merge may change
                // its fields.
                return( result );
            }
            else
            {
                using( EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext() )
                {
                    // The site definition supplies UseFsc and FscUrl for the create request.
                    var site = context.TeamcenterServerDefinitions.Where( a => string.Compare( a.SiteUrl, siteUrl, true ) == 0 ).FirstOrDefault();

                    if( site == null )
                    {
                        string message = string.Format( "TC API server has no existing session to TC SiteUrl {0}. TVP lacks site definition for this site URL so cannot request a session!", siteUrl );
                        // Without a definition no session can be requested. The case is recorded
                        // in the usage log as Important before returning null.
                        UsageLogHelper.AddUsageLogEntry( "Teamcenter", "GetOrCreateSessionForSiteOnTcApiServer", true, (int)LogSeverity.Important, null, message );
                        return( null );
                    }

                    result = TeamcenterSessionManager.Instance.CreateSessionOnTcApiServer( siteUrl, site.UseFsc, site.FscUrl );

                    if( result != null )
                    {
                        return( result );
                    }
                }
            }

            return( null );
        }
    }
}
