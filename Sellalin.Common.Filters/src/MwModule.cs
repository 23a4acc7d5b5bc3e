/*
 * Two pipeline handlers share per-request state through HttpContext.Items and the response
 * headers. ProcessRequest parses the raw query string to choose one of three cases: read the
 * cached zone and refill a miss, forward the zone, or defer caching. ProcessRequestOutbound later
 * reads back either the X-MWTz response header or the numeric flag left for it. Both handlers turn
 * the authenticated identity plus cookies into a user name and session id, then read or write one
 * COMCache entry keyed by those values. The COM failure timestamp is static, so every module
 * instance in the app domain shares one logging window.
 */
using System;
using System.Diagnostics;
using System.Web;
using System.Web.UI;


using Microsoft.Exchange.Clients.Owa.Core;
using MwCacheTypeLib;

namespace Sellalin.Common.Filters
{
    /// <summary>
    /// Runs in two places in the pipeline. After authorization it reads, refreshes or forwards the
    /// user's time zone; at end of request it caches a zone forwarded in the X-MWTz header, the
    /// deferred server-zone fallback or the zone that a regional-options save left. All failures
    /// are caught and written to the event log, so the request itself is never failed by this
    /// module.
    /// </summary>
    public class MwModule : IHttpModule
    {
        #region Fields
        /// <summary>
        /// Verbose tracing follows the configured switch of this name and stays off when
        /// configuration does not set it, so the trace calls below cost only the level check.
        /// </summary>
        private TraceSwitch traceSwitch = new TraceSwitch("Sellalin.Common.Filters.Switch", "Common Filter trace switch", "Off");
        /// <summary>
        /// ProcessRequest appends this response header for requests carrying X-OWA-ProxySid, and
        /// ProcessRequestOutbound reads it back from the same response to decide what to cache.
        /// </summary>
        protected const string TzHeader = "X-MWTz";
        /// <summary>
        /// UTC ticks of the last logged COM failure. Starting at zero makes the first failure
        /// loggable, because the elapsed span is then far longer than five minutes.
        /// </summary>
        private static long lastComFailedTicks = 0;
        /// <summary>
        /// Made at the first cache call and kept for this module's later requests.
        /// </summary>
        private COMCache comCache;
        #endregion

        #region Ctor
        public MwModule()
        {
        }
        #endregion

        #region IHttpModule Members
        public void Dispose()
        {
        }

        /// <summary>
        /// PostAuthorizeRequest runs before the page handler and EndRequest after it, so a flag or
        /// header set by ProcessRequest is visible to ProcessRequestOutbound for the same request.
        /// </summary>
        public void Init(HttpApplication context)
        {
            if (null == context)
            {
                LogError("[MwModule] Init failed - context is null");
            }

            context.PostAuthorizeRequest += new EventHandler(ProcessRequest);
            context.EndRequest += new EventHandler(ProcessRequestOutbound);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Chooses a case from the query string, then acts according to whether a user context
        /// exists and whether the request carries a non-empty X-OWA-ProxySid header.
        /// </summary>
        private void ProcessRequest(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            try
            {
                Trace.WriteLineIf(traceSwitch.TraceVerbose, String.Format("query string: {0}", application.Request.Url.Query));
                Trace.WriteLineIf(traceSwitch.TraceVerbose, String.Format("raw url: {0}", application.Request.RawUrl));

                if (string.IsNullOrEmpty(application.Request.RawUrl))
                {
                    return;
                }

                // A URL with no '?' or with '?' as its last character, such as '/path?', has no
                // query to parse, so no time zone work happens at all.
                int index = application.Request.RawUrl.IndexOf('?');
                if (-1 == index || index >= application.Request.RawUrl.Length - 1)
                {
                    return;
                }

                // Pairs are matched raw, without URL decoding; when a key repeats, the last
                // occurrence wins because each match overwrites the value.
                string queryPath = application.Request.RawUrl.Substring(index + 1);
                string[] pairs = queryPath.Split('&');
                string aeValue = string.Empty;
                string cmdValue = string.Empty;
                string nsValue = string.Empty;
                string evValue = string.Empty;
                for (int i = 0; i < pairs.Length; ++i)
                {
                    // Keys match case-insensitively, so 'AE=Folder' counts, while a pair such as
                    // 'aex=1' does not start with 'ae=' and is ignored.
                    if (pairs[i].StartsWith("ae=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        aeValue = pairs[i].Substring(3);
                        continue;
                    }
                    if (pairs[i].StartsWith("cmd=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        cmdValue = pairs[i].Substring(4);
                        continue;
                    }
                    if (pairs[i].StartsWith("ns=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        nsValue = pairs[i].Substring(3);
                        continue;
                    }
                    if (pairs[i].StartsWith("ev=", StringComparison.InvariantCultureIgnoreCase))
                    {
                        evValue = pairs[i].Substring(3);
                        continue;
                    }
                }

                bool fetchTimeZone = false;
                bool checkCache = false;
                bool cacheTimeZone = false;

                // Worked cases: '?ae=Folder&id=1', or '?cmd=x' with no ae, gives fetchTimeZone;
                // '?ae=Item' with no cmd or with cmd=contents gives checkCache; a POST of
                // '?ae=Options&cmd=Regional' gives cacheTimeZone. The ns=Options and
                // ev=SaveRegOpts form also needs an ae other than empty or Folder and a cmd other
                // than empty or contents. The flags are exclusive because each is evaluated only
                // when the earlier ones are false.
                fetchTimeZone = (string.IsNullOrEmpty(aeValue) || (0 == String.Compare(aeValue, "Folder", true)));
                if (!fetchTimeZone)
                {
                    checkCache = (string.IsNullOrEmpty(cmdValue) || (0 == string.Compare(cmdValue, "contents", true)));
                    if (!checkCache)
                    {
                        cacheTimeZone = ((string.Compare(application.Request.HttpMethod, "post", true) == 0) &&
                                         (((string.Compare(evValue, "SaveRegOpts", true) == 0) && (string.Compare(nsValue, "Options", true) == 0)) ||
                                         ((string.Compare(aeValue, "Options", true) == 0) && (0 == string.Compare(cmdValue, "Regional", true)))));
                    }
                }

                if (fetchTimeZone || checkCache || cacheTimeZone)
                {
                    UserContext usrCtx = GetUserContext();
                    // When this header is present the zone is appended to the response rather than
                    // cached here; ProcessRequestOutbound then caches the header value at end of
                    // request.
                    bool xFrontEnd = !string.IsNullOrEmpty(application.Request.Headers["X-OWA-ProxySid"]);
                    if (null == usrCtx)
                    {
                        Trace.WriteLineIf(traceSwitch.TraceVerbose, "[MwModule] User Context is NULL");
                        if (xFrontEnd)
                        {
                            // With no user context, the server's own standard zone name is the
                            // only zone available to forward.
                            string tz = System.TimeZone.CurrentTimeZone.StandardName;
                            Trace.WriteLineIf(traceSwitch.TraceVerbose, String.Format("[MwModule] 2nd CAS append {0}:{1} to the headers", TzHeader, tz));
                            application.Response.AppendHeader(TzHeader, tz);
                        }
                        else
                        {
                            Trace.WriteLineIf(traceSwitch.TraceVerbose, "[MwModule] User Context is null, IGNORE request");
                            // Flag 1 defers caching the server's zone to ProcessRequestOutbound.
                            // Items.Add throws on an existing key, and each path here adds the
                            // flag at most once per request.
                            application.Context.Items.Add("MWModuleTZFlags", 1);
                        }
                    }
                    else
                    {
                        Trace.WriteLineIf(traceSwitch.TraceVerbose, "[MwModule] Valid User");
                        if (xFrontEnd)
                        {
                            // A request carrying the header gets the user's zone from the user
                            // options, not the server's zone.
                            string timeZone = GetUserContextTimeZone(usrCtx);
                            Trace.WriteLineIf(traceSwitch.TraceVerbose, String.Format("[MwModule] 2nd CAS append {0} to the headers", TzHeader));
                            application.Response.AppendHeader(TzHeader, timeZone);
                        }
                        else
                        {
                            string userName;
                            string sessionId;
                            // Nothing is read or cached for this request unless a user name is
                            // found.
                            if (GetUserAndSessionId(application, out userName, out sessionId))
                            {
                                string timeZone = string.Empty;
                                // A cacheTimeZone request skips the cache read. The regional-options
                                // save runs later in this request, so flag 2 defers re-reading the
                                // zone from the user options and re-caching it to EndRequest. This
                                // is how a save replaces a stale cached zone.
                                if (fetchTimeZone || checkCache)
                                {
                                    timeZone = GetCachedTimeZone(application, userName, sessionId);
                                    Trace.WriteLineIf(traceSwitch.TraceVerbose, String.Format("[MwModule] Cached Time Zone is: {0}", timeZone));
                                }
                                else
                                {
                                    application.Context.Items.Add("MWModuleTZFlags", 2);
                                }
                                // On a fetch or checkCache request, an empty value (a miss or the
                                // silenced COM error) is filled from the user options and stored,
                                // so the next request can find it in the cache.
                                if (string.IsNullOrEmpty(timeZone) && !cacheTimeZone)
                                {
                                    timeZone = GetUserContextTimeZone(usrCtx);
                                    AddToTimeZoneCache(application, userName, sessionId, timeZone);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ie)
            {
                Trace.WriteLineIf(traceSwitch.TraceVerbose,
                    String.Format("[MwModule::ProcessRequest] com exception: {0}.", ie.Message));
                // To prevent spamming the Event Log, log an error only 1 time in 5 minutes window.
                if (CanLogAnotherComFailure())
                {
                    // The timestamp is stamped before logging, so later failures inside the
                    // five-minute window are suppressed.
                    lastComFailedTicks = DateTime.UtcNow.Ticks;
                    LogError(String.Format("[MwModule] ProcessRequest failed: {0}",
                        ie.Message), ie);
                }
            }
            #region System General Exception
            catch (Exception err)
            {
                // Non-COM failures, including the invalid logon format thrown by ExtractUserName,
                // are logged on every occurrence with no rate limit.
                LogError(String.Format("[MwModule] ProcessRequest failed: {0}",
                    err.Message), err);
            }
            #endregion
        }


        /// <summary>
        /// Caches a zone at end of request. A non-empty X-MWTz response header wins; otherwise the
        /// MWModuleTZFlags item picks the source, and with neither nothing is written.
        /// </summary>
        private void ProcessRequestOutbound(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            try
            {
                Trace.WriteLineIf(traceSwitch.TraceVerbose,
                    String.Format("[MwModule::ProcessRequestOutbound]raw url: {0}", application.Request.RawUrl));
                string tz = application.Response.Headers[TzHeader];
                Trace.WriteLineIf(traceSwitch.TraceVerbose,
                    String.Format("[MwModule::ProcessRequestOutbound] tz retrieved from the header is: {0}", tz));


                if (string.IsNullOrEmpty(tz))
                {
                    // check the earlier flag
                    int stage = 0;
                    // Convert.ToString on a missing item yields an empty string, which TryParse
                    // rejects, so requests without a flag skip caching.
                    if (Int32.TryParse(Convert.ToString(application.Context.Items["MWModuleTZFlags"]), out stage))
                    {
                        // 1: the server's local zone; 2: the zone that a regional-options save left
                        // in the user options.
                        if (1 == stage || 2 == stage)
                        {
                            string userName;
                            string sessionId;
                            if (GetUserAndSessionId(application, out userName, out sessionId))
                            {
                                // For flag 2 the user context is read again after the save has
                                // run; if it is null, GetUserContextTimeZone falls back to the
                                // server's zone.
                                AddToTimeZoneCache(application, userName, sessionId,
                                    1 == stage ? System.TimeZone.CurrentTimeZone.StandardName : GetUserContextTimeZone(GetUserContext()));
                            }
                        }
                    }
                }
                else
                {
                    string userName;
                    string sessionId;
                    if (GetUserAndSessionId(application, out userName, out sessionId))
                    {
                        AddToTimeZoneCache(application, userName, sessionId, tz);
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ie)
            {
                Trace.WriteLineIf(traceSwitch.TraceVerbose,
                    String.Format("[MwModule::ProcessRequestOutbound] com exception: {0}.", ie.Message));
                // To prevent spamming the Event Log, log an error only 1 time in 5 minutes window.
                if (CanLogAnotherComFailure())
                {
                    lastComFailedTicks = DateTime.UtcNow.Ticks;
                    LogError(String.Format("[MwModule] ProcessRequestOutbound failed: {0}",
                        ie.Message), ie);
                }
            }
            #region System General Exception

            catch (Exception err)
            {
                LogError(String.Format("[MwModule] ProcessRequestOutbound failed: {0}",
                    err.Message), err);
            }
            #endregion
        }


        /// <summary>
        /// Returns false only when the identity yields no user name, leaving sessionId empty. The
        /// session id comes from the UserContext cookie, else the sessionid cookie, else the user
        /// name itself. As a result, requests from one user without either cookie all use the key
        /// pair (user, user).
        /// </summary>
        private bool GetUserAndSessionId(HttpApplication application,
                                        out string userName,
                                        out string sessionId)
        {
            Trace.WriteLineIf(traceSwitch.TraceVerbose,
                "[MwModule::GetUserAndSessionId] start");

            sessionId = string.Empty;
            // ExtractUserName throws on a trailing separator; that exception reaches the calling
            // handler's general catch and is logged there.
            userName = ExtractUserName(application.User.Identity.Name);

            if (string.IsNullOrEmpty(userName))
            {
                Trace.WriteLineIf(traceSwitch.TraceVerbose,
                    "[MwModule::GetUserAndSessionId] user name is EMPTY, return FALSE;");
                return false;
            }
            HttpCookie cookie = application.Request.Cookies["UserContext"];
            if (cookie != null)
            {
                sessionId = cookie.Value;
            }
            if (string.IsNullOrEmpty(sessionId))
            {
                cookie = application.Request.Cookies["sessionid"];
                if (cookie != null)
                {
                    sessionId = cookie.Value;
                }
                if (string.IsNullOrEmpty(sessionId))
                {
                    sessionId = userName;
                }
            }

            Trace.WriteLineIf(traceSwitch.TraceVerbose,
                    String.Format("[MwModule::GetUserAndSessionId] session id: {0}", sessionId));

            return true;
        }

        /// <summary>
        /// Returns null when there is no current context or when that context has no user context;
        /// callers then treat the user as unknown.
        /// </summary>
        private static UserContext GetUserContext()
        {
            UserContext usrCtx = null;

            OwaContext context = OwaContext.Current;
            if (context != null)
            {
                usrCtx = context.UserContext;
            }
            return usrCtx;
        }

        /// <summary>
        /// A null context falls back to the server's standard zone name; otherwise the zone stored
        /// in the user options is returned unchanged.
        /// </summary>
        private string GetUserContextTimeZone(UserContext usrCtx)
        {
            string tz = string.Empty;

            if (null == usrCtx)
            {
                Trace.WriteLineIf(traceSwitch.TraceVerbose, String.Format("[MwModule::GetUserContextTimeZone] context is null " +
                                                                              "return local timezone"));
                tz = System.TimeZone.CurrentTimeZone.StandardName;
            }
            else
            {
                tz = usrCtx.UserOptions.TimeZone;
            }

            Trace.WriteLineIf(traceSwitch.TraceVerbose,
                    String.Format("[MwModule::GetUserContextTimeZone] method returned: {0}", tz));

            return tz;
        }

        /// <summary>
        /// Returns whatever Get3 leaves in outValue, which starts empty, or an empty string on the
        /// silenced COM error. Any other COM error propagates to the handler's rate-limited
        /// logging.
        /// </summary>
        private string GetCachedTimeZone(HttpApplication application, string userName, string sessionId)
        {
            Trace.WriteLineIf(traceSwitch.TraceVerbose,
                   String.Format("[MwModule::GetCachedTimeZone] start, username: {0}, session id: {1}", userName, sessionId));
            string tz = string.Empty;
            COMCache cache = comCache ?? (comCache = new COMCache());
            string outValue = string.Empty;
            try
            {
                cache.Get3(userName, sessionId, "TimeZone", ref outValue, "ADUserConfig");

                Trace.WriteLineIf(traceSwitch.TraceVerbose,
                                        String.Format("[MwModule::GetCachedTimeZone] Get3 returned value: {0}", outValue));
                tz = outValue;
            }
            catch (System.Runtime.InteropServices.COMException ie)
            {
                Trace.WriteLineIf(traceSwitch.TraceVerbose,
                    String.Format("[MwModule::GetCachedTimeZone] com exception: {0}.", ie.Message));
                // 0x80004005 is silenced, otherwise it would spam the event log.
                if (-2147467259 != ie.ErrorCode)
                {
                    throw;
                }
            }

            return tz;
        }

        /// <summary>
        /// True only when more than five minutes have passed since the last logged COM failure, and
        /// callers update the timestamp only when this is true. Example: failures at 0:00, 0:03 and
        /// 0:06 are logged at 0:00 and 0:06 only.
        /// </summary>
        private static bool CanLogAnotherComFailure()
        {
            TimeSpan timeSpan = new TimeSpan(DateTime.UtcNow.Ticks - lastComFailedTicks);
            return (5 < timeSpan.TotalMinutes);
        }

        private void AddToTimeZoneCache(HttpApplication application, string userName, string sessionId, string tz)
        {
            Trace.WriteLineIf(traceSwitch.TraceVerbose,
                   String.Format("[MwModule::AddToTimeZoneCache] start, username: {0}, session id: {1}", userName, sessionId));

            COMCache cache = comCache ?? (comCache = new COMCache());
            // Passes the same user, session, 'TimeZone' and 'ADUserConfig' arguments that
            // GetCachedTimeZone passes to Get3.
            cache.Add3(userName, sessionId, "TimeZone", tz, "ADUserConfig");

            Trace.WriteLineIf(traceSwitch.TraceVerbose,
                    String.Format("[MwModule] Added to cache, value: {0}", tz));
        }
        /// <summary>
        /// Every error reported by this module goes to the event log at Error level through
        /// LogEvent.
        /// </summary>
        private void LogError(string error)
        {
            LogEvent(error, EventLogEntryType.Error);
        }

        private void LogError(string error, Exception e)
        {
            LogEvent(error, EventLogEntryType.Error);
        }

        private void LogEvent(string msg, EventLogEntryType type)
        {
            try
            {
                // Writing can fail, for example if the source "Sellalin Common Http Module" cannot
                // be used. Such failures are swallowed so logging never breaks the request.
                EventLog.WriteEntry("Sellalin Common Http Module", msg, type);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Strips a domain part: 'DOM\alias' or 'DOM/alias' gives 'alias', and 'alias@dom' gives
        /// 'alias'. Slashes are checked before '@', so 'DOM\a@b' gives 'a@b'. A separator as the
        /// last character throws. An empty or null name is returned as is, which makes
        /// GetUserAndSessionId return false.
        /// </summary>
        private string ExtractUserName(string loginName)
        {
            string userName;
            if (string.IsNullOrEmpty(loginName))
            {
                Trace.WriteLineIf(traceSwitch.TraceVerbose,
                    "[MwModule::ExtractUserName] Username is empty.");  
                return loginName;
            }
            int index = loginName.IndexOfAny(new char[] { '\\', '/' });
            if (index != -1)
            {
                if (index != loginName.Length - 1)
                {
                    userName = loginName.Substring(index + 1);
                }
                else
                {
                    Trace.WriteLineIf(traceSwitch.TraceVerbose,
                        "[MwModule::ExtractUserName] Invalid logon format: {0} ", loginName);  
                    throw new Exception("Invalid logon format");
                }
            }
            else
            {
                index = loginName.IndexOf("@");
                if (index != -1)
                {
                    if (index != loginName.Length - 1)
                    {
                        userName = loginName.Substring(0, index);
                    }
                    else
                    {
                        Trace.WriteLineIf(traceSwitch.TraceVerbose,
                            "[MwModule::ExtractUserName] Invalid logon format: {0} ", loginName);
                        throw new Exception("Invalid logon format");
                    }
                }
                else
                {
                    userName = loginName;
                }
            }


            Trace.WriteLineIf(traceSwitch.TraceVerbose,
                    String.Format("[MwModule::ExtractUserName] method returned user name: {0}", userName));
            return userName;
        }
        #endregion
    }
}
