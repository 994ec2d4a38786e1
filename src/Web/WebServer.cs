/*
 * Hosts an HttpListener-based HTTP server that answers WebDAV OPTIONS and PROPFIND probes, streams
 * library files by persistent ID, and stores uploaded artwork. The constructor starts the listener
 * and a one-second cleanup timer. Run then queues Listen on the thread pool, which blocks on
 * GetContext and hands each context to HandleContext on another pool thread, where DoRequest
 * routes by method and path and the response is closed afterward. Handlers share the listener, a
 * lock-guarded map of user agents per IP address, and a bounded list of known user agents. Stop
 * ends the streams, the timer and the listener, which makes the blocked GetContext fail and ends
 * the listen loop.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace elnoTo.Web
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Net;
    using System.Net.Sockets;
    using System.ServiceModel;
    using System.Threading;
    using System.Timers;
    using elnoTo.Common;
    using elnoTo.Transcoding;
    using elnoTo.WCF;
    using System.Web;
    using elnoTo.Common.Install;

    public class WebServer {
        #region Fields

        private readonly HttpListener _httpListener = new HttpListener();
        /// <summary>
        /// Defaults to construction time; the constructor replaces it with the service executable's
        /// last write time when that file exists.
        /// </summary>
        private DateTime _exeLastUpdate = DateTime.Now;
        /// <summary>
        /// Shared instance used to look up cached file details; the artwork handlers create their
        /// own HomeServerService instead.
        /// </summary>
        private HomeServerService _homeServerService = new HomeServerService();
        /// <summary>
        /// Insertion-ordered list, so index 0 is always the oldest entry and is the one evicted
        /// first.
        /// </summary>
        private List<string> knownUserAgents = new List<string>();
        public List<string> RememberedKnownUserAgents
        {
            get
            {
                return knownUserAgents;
            }
        }
        /// <summary>
        /// Ignores duplicates, so an agent already present keeps its original position. Eviction
        /// runs only while the count exceeds maxCount, so the list settles at 21 entries: with 21
        /// stored, one is removed and the new one is added, giving 21 again.
        /// </summary>
        private void RegisterKnownUserAgent(string userAgent)
        {
            if (knownUserAgents.Contains(userAgent))
                return;
			const int maxCount = 20;
            if(knownUserAgents.Count > maxCount)
                knownUserAgents.RemoveAt(0);
            knownUserAgents.Add(userAgent);
        }
        

        private System.Timers.Timer CleanupTimer = new System.Timers.Timer();

        private Dictionary<ulong, CachedFile> badgeCache = new Dictionary<ulong, CachedFile>();
        private int subId = 0;

        private Dictionary<string, string> userAgentByIP = new Dictionary<string, string>();

        private bool isStopping = false;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Callers must pass at least one prefix. Note that the cleanup timer is started before the
        /// prefixes are checked, and the listener starts here, so Run only has to begin accepting
        /// requests.
        /// </summary>
        public WebServer(string[] prefixes)
        {
            Logger.LogVerbose("Initializing WebServer");
            // HttpListener depends on the OS HTTP stack, so construction is refused on platforms
            // that lack it.
            if (!HttpListener.IsSupported)
                throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");

            // Transcoding Cleanup
            // Start a timer to call the cleanup every second
            CleanupTimer.Interval = 1000;
            CleanupTimer.Elapsed += CleanUpTimerTick;
            CleanupTimer.Start();

            // Reads the service executable's timestamp; a missing file leaves the construction
            // time in place.
            FileInfo checkExeLastWriteTime = new FileInfo(Checks.elnoToServiceInstallLocation);
            if (checkExeLastWriteTime.Exists)
                _exeLastUpdate = checkExeLastWriteTime.LastWriteTime;

            if (prefixes == null || prefixes.Length == 0)
                throw new ArgumentException("prefixes");

            // URI prefixes are required,
            // for example "http://localhost:8080/index/".
            foreach (string s in prefixes)
                _httpListener.Prefixes.Add(s);

            // Start Listening
            _httpListener.Start();
            Logger.LogVerbose("WebServer Initialized");
        }
        #endregion Constructors

        #region Methods

        /// <summary>
        /// Runs on a timer thread every second. Errors are logged and swallowed so that one failed
        /// pass does not affect later ticks.
        /// </summary>
        private void CleanUpTimerTick(object sender, ElapsedEventArgs args)
        {
            try
            {
                TranscodeManager.RemoveStaleClients();
            }

            catch (Exception e)
            {
                Logger.LogVerbose("Cleanup Timer Error " + e.ToString());
            }
        }

        /// <summary>
        /// Returns at once; the accept loop runs on a pool thread until Stop closes the listener.
        /// </summary>
        public void Run()
        {
            ThreadPool.QueueUserWorkItem(Listen);
        }

        /// <summary>
        /// Last write wins: a later agent from the same address replaces the earlier one. The lock
        /// is needed because requests are handled on concurrent pool threads.
        /// </summary>
        public void RegisterUserAgentForIPAddress(string ipAddress, string userAgent)
        {
            lock (userAgentByIP)
            {
                if (userAgentByIP.ContainsKey(ipAddress))
                    userAgentByIP[ipAddress] = userAgent;
                else userAgentByIP.Add(ipAddress, userAgent);
            }
        }

        /// <summary>
        /// Returns an empty string, never null, for a null address or one never seen, so callers
        /// can use the result without a null check.
        /// </summary>
        public string GetLastUserAgentForIPAddress(string ipAddress)
        {
            if (ipAddress == null)
                return "";
            lock (userAgentByIP)
            {
                if (!userAgentByIP.ContainsKey(ipAddress))
                    return "";
                return userAgentByIP[ipAddress];
            }
        }

        #region Request Response

		/// <summary>
		/// Entry point for one request, run on a pool thread by HandleContext, which closes the
		/// response afterward. The status is preset to 404, so any method or path that no branch
		/// claims is answered as not found.
		/// </summary>
		public void DoRequest(object listenerContext)
		{
			Logger.LogVerbose("DoRequest CALL");
			HttpListenerContext context = (HttpListenerContext) listenerContext;
			string userAgent = context.Request.UserAgent;
			// Records the agent under the caller's IP address so later requests from that address
			// can be matched to it.
			if (!string.IsNullOrWhiteSpace(userAgent))
				RegisterUserAgentForIPAddress(context.Request.RemoteEndPoint.Address.ToString(), userAgent);

			string request = context.Request.RawUrl;
			context.Response.StatusCode = 404;

			// The WebDAV switch compares the method upper-cased, while the switch below compares
			// it exactly as sent, so GET and PUT match only in upper case.
			switch (context.Request.HttpMethod.ToUpper())
			{
				case "OPTIONS":
					ProcessOptionsRequest(context);
					break;
				case "PROPFIND":
					// PROPFIND is answered only for these three exact raw URLs; any other path
					// keeps the 404.
					switch (context.Request.RawUrl)
					{
						case "/":
						case "/web":
						case "/web/Media":
							ProcessPropFindRequest(context);

							break;
					}
					break;
			}

			switch (context.Request.HttpMethod)
			{
				case "GET":
					// Everything after the prefix is passed on as the persistent ID; for example
					// "/elnoTo_1_0/FilesByPersistentID/42" yields "42".
					if (request.StartsWith("/elnoTo_1_0/FilesByPersistentID/"))
						ReturnFileByPersistentID(context, request.Substring("/elnoTo_1_0/FilesByPersistentID/".Length));
					break;
				case "PUT":
				{
					try
					{
						// Stays 0 unless artwork is stored, so a PUT that is not SetCustomArtwork,
						// or that has no file data, keeps the 404.
						int success = 0;
						MultipartParser parser;

						if (request.Contains("SetCustomArtwork"))
						{
							parser = new MultipartParser(context.Request.InputStream);

							if (parser.IsFilePart && parser.Data.Length > 0)
							{
								// The multipart file name carries the numeric item ID; a
								// non-numeric name throws and is answered with 500 by the catch
								// below.
								Int64 itemId = Convert.ToInt64(parser.FileName);

								HomeServerService DataService = new HomeServerService();
								// Every branch, the default included, stores the same bytes under
								// the same ID; the field name only changes what is logged.
								switch (parser.FieldName)
								{
									case AppConstants.TYPE_MOVIE:
										DataService.SetCachedFileArtwork((ulong)itemId, parser.Data);
										success = 200;
										break;
									case AppConstants.TYPE_MOVIE_SET:
										DataService.SetCachedFileArtwork((ulong)itemId, parser.Data);
										success = 200;
										Logger.LogVerbose("DoRequest PUT MultipartFormDataParser SetCustomArtwork for MOVIE_SET REQ " + itemId);
										break;
									case AppConstants.TYPE_ARTIST:
										DataService.SetCachedFileArtwork((ulong)itemId, parser.Data);
										success = 200;
										Logger.LogVerbose("DoRequest PUT MultipartFormDataParser SetCustomArtwork for TYPE_ARTIST REQ " + itemId);
										break;
									case AppConstants.TYPE_ALBUM:
										DataService.SetCachedFileArtwork((ulong)itemId, parser.Data);
										success = 200;
										Logger.LogVerbose("DoRequest PUT MultipartFormDataParser SetCustomArtwork for ALBUM REQ " + itemId);
										break;
									case AppConstants.TYPE_PLAYLIST:
										DataService.SetCachedFileArtwork((ulong)itemId, parser.Data);
										success = 200;
										Logger.LogVerbose("DoRequest PUT MultipartFormDataParser SetCustomArtwork for PLAYLIST REQ " + itemId);
										break;
									default:
										DataService.SetCachedFileArtwork((ulong)itemId, parser.Data);
										success = 200;
										break;
								}
								Logger.LogVerbose("DoRequest PUT MultipartFormDataParser SetCustomArtwork SUCCESSX");
								success = 200;
							}
						}

						if (success != 0)
							context.Response.StatusCode = success;
					}

					catch (Exception e)
					{
						// Any failure in parsing or storing gives a 500 with an empty body.
						context.Response.StatusCode = 500;
						context.Response.ContentLength64 = 0;
						Logger.LogVerbose(e.ToString());
					}
					break;
				}
			}
		}
        #endregion Request Response

        /// <summary>
        /// Sends a library file to a syncing server, from the byte its iHS_USC header names.
        /// </summary>
        private void ReturnFileByPersistentID(HttpListenerContext context, string persistentID)
        {
            // Both the lookup and the seek can throw on a bad ID or offset; the catch turns that
            // into a 500, and the finally closes the response on every path.
            try
            {
                CachedFile file = _homeServerService.GetCachedFileDetails(Convert.ToUInt64(persistentID), CachedFileDetailLevel.Basic);
                // An unknown ID, or a database entry whose file is no longer on disk, is answered
                // with 404.
                if (file == null || !File.Exists(file.Filename))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                    return;
                }
                using (FileStream stream = File.OpenRead(file.Filename))
                {
                    string start = context.Request.Headers["iHS_USC"];
                    // The header gives a byte offset to resume from. For example, a 1000-byte file
                    // with iHS_USC "400" seeks to 400 and sends the remaining 600 bytes.
                    if (!string.IsNullOrEmpty(start))
                        stream.Seek(Convert.ToInt64(start), SeekOrigin.Begin);
                    context.Response.StatusCode = (int)HttpStatusCode.OK;
                    context.Response.ContentType = "application/octet-stream";
                    // The length is what is left after the seek, not the file size, so it matches
                    // exactly what CopyTo writes.
                    context.Response.ContentLength64 = stream.Length - stream.Position;
                    stream.CopyTo(context.Response.OutputStream);
                }
            }
            catch (Exception e)
            {
                Logger.LogVerbose("FilesByPersistentID " + persistentID + ": " + e.ToString());
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }

        #region DLNA / UPnP specific

        /// <summary>
        /// Advertises WebDAV class 1 support so clients go on to send PROPFIND.
        /// </summary>
        private void ProcessOptionsRequest(HttpListenerContext context)
        {
            context.Response.Headers.Add("DAV", "1");

            context.Response.StatusCode = 200;
        }

        /// <summary>
        /// Builds a WebDAV 207 multistatus reply that always lists the root collection and adds
        /// further collection entries depending on depth and path.
        /// </summary>
        private void ProcessPropFindRequest(HttpListenerContext context)
        {
            context.Response.Headers.Add("DAV", "1");

            // Depth is "0", "1" or "infinity" (which lists the members, as 1 does)
            string depthHeader = context.Request.Headers["Depth"];
            int depth;
            // A missing or unparseable header other than "infinity" leaves depth at 0, because
            // TryParse sets it to 0 on failure.
            if (!int.TryParse(depthHeader, out depth) && "infinity".Equals(depthHeader, StringComparison.OrdinalIgnoreCase))
                depth = 1;

            context.Response.StatusCode = 207;
            context.Response.ContentType = "text/xml";

            string response = @"<?xml version=""1.0""?>
            <D:multistatus xmlns:D=""DAV:"">
                <D:response>
                    <D:href>/</D:href>
                    <D:propstat>
                        <D:status>HTTP/1.1 200 OK</D:status>
                        <D:prop>
                            <D:resourcetype><D:collection/></D:resourcetype>
                            <D:getetag>""{0}""</D:getetag>
                        </D:prop>
                    </D:propstat>
                </D:response>";

            // Adds the first extra entry when depth is 1 or the path does not contain /web/Media.
            // For example, Depth 0 on "/web/Media" skips it, while Depth 0 on "/" includes it.
            if (!(depth != 1 && context.Request.Url.PathAndQuery.Contains("/web/Media")))
                response = response + @"
                <D:response>
                    <D:href>/" + context.Request.UserHostAddress + @"/</D:href>
                    <D:propstat>
                        <D:status>HTTP/1.1 200 OK</D:status>
                        <D:prop>
                            <D:resourcetype><D:collection/></D:resourcetype>
                            <D:getetag>""{0}""</D:getetag>
                        </D:prop>
                    </D:propstat>
                </D:response>";

            // Adds the second extra entry when depth is 1 or the path contains /web/Music; with
            // depth 0 on other paths it is left out.
            if (!(depth != 1 && !context.Request.Url.PathAndQuery.Contains("/web/Music")))
            {
                response = response + @"
                <D:response>
                    <D:href>/" + context.Request.UserHostAddress + @"/</D:href>
                    <D:propstat>
                        <D:status>HTTP/1.1 200 OK</D:status>
                        <D:prop>
                            <D:resourcetype><D:collection/></D:resourcetype>
                            <D:getetag>""{0}""</D:getetag>
                        </D:prop>
                    </D:propstat>
                </D:response>";
            }

            response += "</D:multistatus>";

            // The body is written without setting ContentLength64, so HttpListener sends it using
            // chunked transfer encoding.
            byte[] returnXML = Encoding.UTF8.GetBytes(response);
            context.Response.OutputStream.Write(returnXML, 0, returnXML.Length);
        }

        #endregion DLNA / UPnP specific

        #region Cache

        /// <summary>
        /// Adds Expires, ETag, Last-Modified and Cache-Control headers, then checks the conditional
        /// request headers. It returns true after setting 304, and callers must then write no body.
        /// The ETag is the URL-encoded key followed by lastModified in RFC 1123 form, and the same
        /// value is compared against If-None-Match.
        /// </summary>
        private bool CheckAndBuildCacheHeaders(HttpListenerContext context, string keyString, DateTime lastModified, bool isPublic, TimeSpan cacheTime, string cacheControlDirective)
        {
            string lastModifiedDateString = lastModified.ToString("r");

            // Expires is measured from now, so a cacheTime of 180 hours places it seven and a half
            // days ahead of the request.
            DateTime expires = DateTime.Now + cacheTime;
            string expiresString = expires.ToString("r");
            string etagKeyString = HttpUtility.UrlEncode(keyString, Encoding.UTF8) + lastModifiedDateString;

            context.Response.AddHeader("Expires", expiresString);
            context.Response.AddHeader("ETag", "\"" + etagKeyString + "\"");
            context.Response.AddHeader("Last-Modified", lastModifiedDateString);
            if (isPublic)
                context.Response.AddHeader("Cache-Control", "public");
            // A query of token=true replaces the caller's directive with the token value; any
            // other token value falls through to the directive.
            if (context.Request.QueryString["token"] != null && context.Request.QueryString["token"] == "true")
            {
                context.Response.AddHeader("Cache-Control", "token");
            }
            else if (cacheControlDirective != null)
            {
                context.Response.AddHeader("Cache-Control", cacheControlDirective);
            }

            // Handle the if-none-match status
            if (cacheControlDirective.ToLower() != "no-cache")
            {
                // Strip the quotes in the If-None-Match header as they are included in our
                // Etag Header by default.
                if (context.Request.Headers["If-None-Match"] != null && context.Request.Headers["If-None-Match"].Replace("\"", "") == etagKeyString)
                {
                    context.Response.StatusCode = (int) HttpStatusCode.NotModified;
                    return true;
                }

                // Handle the if modified since!
                if (context.Request.Headers["If-Modified-Since"] != null)
                {
                    CultureInfo provider = new CultureInfo("en-US");
                    DateTime incomingDate;
                    // Parses with the RFC 1123 pattern and a fixed en-US culture so the result
                    // does not depend on the server's locale; a date that fails to parse is simply
                    // not treated as a match.
                    if (DateTime.TryParseExact(context.Request.Headers["If-Modified-Since"].Replace("\"", ""), "R", provider, DateTimeStyles.NoCurrentDateDefault, out incomingDate))
                    {
                        // See if the lastModified time is the same as the file last write time, if so return 304
                        if (incomingDate == lastModified)
                        {
                            context.Response.StatusCode = (int) HttpStatusCode.NotModified;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        #endregion Cache

        /// <summary>
        /// Overload that passes artwork ID 0, so the ID is read from the mediaId query parameter.
        /// </summary>
        private void ReturnImageDataForMedia(HttpListenerContext context, int threadId)
        {
            ReturnImageDataForMedia(context, threadId, 0);
        }

        private void ReturnImageDataForMedia(HttpListenerContext context, int threadId, ulong artworkId, bool returnOriginalOnly = false)
        {
            ulong artId = artworkId;
            // An ID of 0 means none was given by the caller, and the mediaId query value is used
            // instead.
            if (artworkId == 0)
                artId = Convert.ToUInt64(context.Request.QueryString["mediaId"]);

            HomeServerService DataService = new HomeServerService();

            #region POST / Create
            // The upload path runs when a tiny parameter is present with any value other than
            // "true"; the request body is parsed as multipart and its data is stored as the
            // artwork.
            if (context.Request.QueryString["tiny"] != null && !context.Request.QueryString["tiny"].ToLower().Equals("true"))
            {
                try
                {
                    MultipartParser parser = new MultipartParser(context.Request.InputStream);
                    byte[] requestBody = parser.Data;
                    Logger.LogVerbose("DoRequest " + threadId + " ReturnImageDataForMedia SetCachedFileArtwork REQ");
                    DataService.SetCachedFileArtwork(artId, requestBody);

                    Logger.LogVerbose("DoRequest " + threadId + " ReturnImageDataForMedia SetCachedFileArtwork SUCCESS");
                    context.Response.StatusCode = 200;
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("DoRequest " + threadId + " ReturnImageDataForMedia SetCachedFileArtwork FAILED " + e.ToString());
                    context.Response.StatusCode = (int) HttpStatusCode.InternalServerError;
                    context.Response.ContentLength64 = 0;
                }
                return;
            }
            #endregion

            #region GET
            // The second argument is true unless returnOriginalOnly is set or mini=true is in the
            // query.
            byte[] pngArtwork = DataService.GetCachedFileArtwork(artId, !returnOriginalOnly && (context.Request.QueryString["mini"] == null || !context.Request.QueryString["mini"].ToLower().Equals("true")));
            if (pngArtwork != null)
            {
                // The presence of a blur parameter alone triggers blurring; its value is ignored.
                if (context.Request.QueryString["blur"] != null)
                {
                    Image image = pngArtwork.ToImage();
                    pngArtwork = ImageUtils.Blur(image, 10, 10).ToBinary();
                }

                Logger.LogVerbose("DoRequest " + threadId + " Found Image");
                context.Response.AddHeader("Content-Type", MimeTypeHelper.GetMimeType("jpg"));

                CachedFile file = _homeServerService.GetCachedFileDetails(artId, CachedFileDetailLevel.MiniCachedFile);

                // Cached for 180 hours and keyed on the file's persistent ID and last-modified
                // date, so the ETag changes when that date changes.
                if (CheckAndBuildCacheHeaders(context, file.PersistentID.ToString(), file.LastModifiedDate, true, new TimeSpan(180, 0, 0), "Public, No-Transform"))
                    return;

                context.Response.StatusCode = 200;
                context.Response.OutputStream.Write(pngArtwork, 0, pngArtwork.Length);
                context.Response.OutputStream.Flush();
                return;
            }

            Logger.LogVerbose("DoRequest " + threadId + " Cant Find Image for " + artId + " Redirecting to Thing");
            // Missing artwork redirects with 303 to a relative placeholder image rather than
            // returning an error.
            context.Response.StatusCode = (int) HttpStatusCode.SeeOther;
            context.Response.AddHeader("Location", "ArtworkNotFound.png");
            context.Response.ContentLength64 = 0;
            #endregion
        }

        /// <summary>
        /// Shuts down in order: streams, flag, timer, listener. Closing the listener is what makes
        /// the blocked GetContext in Listen fail and ends the accept loop.
        /// </summary>
        public void Stop()
        {
            TranscodeManager.StopAllStreams();

            isStopping = true;
            // The null check and reset let Stop run a second time without touching a disposed
            // timer.
            if (CleanupTimer != null)
            {
                CleanupTimer.Stop();
                CleanupTimer.Dispose();
                CleanupTimer = null;
            }
            _httpListener.Stop();
            _httpListener.Close();
        }

        /// <summary>
        /// Accept loop that runs on one pool thread. GetContext blocks until a request arrives, and
        /// each context is queued to another pool thread so slow requests do not hold up accepting.
        /// Any exception, including the one raised when Stop closes the listener, ends the loop
        /// without logging.
        /// </summary>
        private void Listen(Object state)
        {
			WaitCallback callback = null;
			Console.WriteLine("Listen CALLED");
			try
			{
				while ((_httpListener != null) && _httpListener.IsListening)
				{
					if (callback == null)
						callback = HandleContext;
					ThreadPool.QueueUserWorkItem(callback, _httpListener.GetContext());
				}
			}
			catch
			{
				// ignored
			}
		}

        /// <summary>
        /// Wraps DoRequest so the response is closed even when handling throws; without the close
        /// the client would wait for a reply that never ends.
        /// </summary>
        private void HandleContext(object listenerContext)
        {
            try
            {
                DoRequest(listenerContext);
            }
            finally
            {
                ((HttpListenerContext) listenerContext).Response.Close();
            }
        }


        #endregion Methods

        #region Nested types

        /// <summary>
        /// Explicit numeric values fix each member, so casting an int from 0 to 3 always yields the
        /// same kind.
        /// </summary>
        private enum RouteKind
        {
        	// ReSharper disable UnusedMember.Local
            Root = 0,
            Status = 1,
            Artwork = 2,
            Upload = 3,
            // ReSharper restore UnusedMember.Local
        }

        #endregion Nested types
    }
}
