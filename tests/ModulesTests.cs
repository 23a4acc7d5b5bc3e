/*
 * Drives the site's request modules through plain requests, then reads back either fields the page
 * prints as dd elements or the trace lines each request wrote. Session makes a fresh UserContext
 * cookie, so per-session settings start clean. Tests that reuse one cookie check that a setting
 * outlives the request that set it. The last test calls MwModule's private ExtractUserName through
 * reflection on a new instance.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using Sellalin.Common.Filters;
using Xunit;
using static Sellalin.Tests.SiteClient;

namespace Sellalin.Tests
{
    public class ModulesTests
    {
        private static string Session()
        {
            // Format "N" gives 32 hex digits without hyphens, so each call yields a session value
            // no other test has used.
            return "UserContext=" + Guid.NewGuid().ToString("N");
        }

        private static string Page(string query, string user, string cookie)
        {
            return Text(Send(query, user, cookie));
        }

        [Fact]
        public void HourIncrementFollowsMwcpuopAndLasts()
        {
            string session = Session();
            // Under one cookie, mwcpuop=2 gives an hour increment of 15 and mwcpuop=4 gives 30.
            // The cmd value matches "contents" in either case. The third request has no such
            // parameters and still sees 30.
            Assert.Equal("15", Field(Page("?mwcpif=1&cmd=contents&mwcpuop=2", "daemon", session), "HourIncrement"));
            Assert.Equal("30", Field(Page("?mwcpif=1&cmd=Contents&mwcpuop=4", "daemon", session), "HourIncrement"));
            Assert.Equal("30", Field(Page("?ae=Folder", "daemon", session), "HourIncrement"));
        }

        [Fact]
        public void HourIncrementChangesOnlyForItsExactParameters()
        {
            Func<string, string> increment = query => Field(Page(query, "daemon", Session()), "HourIncrement");
            // Each call uses a new session, so the default of 60 is the baseline. It stays 60 when
            // mwcpif is padded to 01, when cmd is something else or missing, and for a bare query.
            // An empty mwcpuop gives 30.
            Assert.Equal("60", increment("?mwcpif=1&cmd=contents"));
            Assert.Equal("60", increment("?mwcpif=01&cmd=contents&mwcpuop=2"));
            Assert.Equal("60", increment("?mwcpif=1&cmd=open&mwcpuop=2"));
            Assert.Equal("60", increment("?mwcpif=1&mwcpuop=2"));
            Assert.Equal("30", increment("?mwcpif=1&cmd=contents&mwcpuop="));
            Assert.Equal("60", increment("?"));
        }

        [Fact]
        public void RbSwitchesToTheBasicExperienceAndLasts()
        {
            string session = Session();
            // RB switches the session to the basic experience and sets browser type 3 and version
            // 8. The same cookie keeps that experience on a later request, while a new session
            // gets the premium one.
            string page = Page("?mwcsdgi=RB", "nobody", session);
            Assert.Equal("Basic (Netscape 8.0 on Windows 2000)", Field(page, "Experience"));
            Assert.Equal("3", Field(page, "BrowserType"));
            Assert.Equal("8", Field(page, "BrowserVersion"));
            Assert.Equal("Basic (Netscape 8.0 on Windows 2000)", Field(Page("?ae=Folder", "nobody", session), "Experience"));
            Assert.Equal("Premium (MSIE 7.0 on Windows NT)", Field(Page("?ae=Folder", "nobody", Session()), "Experience"));
        }

        [Fact]
        public void Code99SetsLoadedByFormsRegistryForThatRequestOnly()
        {
            string session = Session();
            // Code 99 sets the flag only for its own request; the next request in the same session
            // reports False.
            Assert.Equal("True", Field(Page("?mwcsdgi=99", "nobody", session), "LoadedByFormsRegistry"));
            Assert.Equal("False", Field(Page("?mwcsdgi=98", "nobody", session), "LoadedByFormsRegistry"));
        }

        [Fact]
        public void FailureInsideCSModuleEndsWith500NotCached()
        {
            // Lowercase rb sent as user games is expected to end in a 500 whose Cache-Control
            // forbids storing.
            var response = Send("?mwcsdgi=rb", "games", Session());
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Internal Server Error", Text(response));
            Assert.True(response.Headers.CacheControl.NoStore);
        }

        [Fact]
        public void TimeZoneIsCachedOnMissAndReadFromTheCacheAfter()
        {
            // This test uses a sessionid cookie instead of UserContext. The first request misses
            // the cache and logs the zone it adds; the second reads the cached zone and adds
            // nothing.
            string cookie = "sessionid=" + Guid.NewGuid().ToString("N");
            string first = Traced(() => Send("?ae=Folder&t=IPF.Appointment", "nobody", cookie));
            Assert.Contains("Item not found in cache", first);
            Assert.Contains("[MwModule] Added to cache, value: W. Europe Standard Time", first);
            string second = Traced(() => Send("?ae=Calendar&cmd=contents", "nobody", cookie));
            Assert.Contains("[MwModule] Cached Time Zone is: W. Europe Standard Time", second);
            Assert.DoesNotContain("Added to cache", second);
        }

        [Fact]
        public void RegionalOptionsPostReReadsAndReCaches()
        {
            string cookie = Session();
            Send("?ae=Folder", "www-data", cookie).Dispose();
            // Both Options posts must re-read the zone and add it to the cache without logging a
            // cached read. A GET to the Options page never logs Valid User. A post with
            // timeZone=UTC caches UTC, and a later calendar request reads that value back.
            foreach (string query in new[] { "?ae=Options&cmd=Regional", "?ae=Options&cmd=save&ns=Options&ev=SaveRegOpts" })
            {
                string saved = Traced(() => Send(query, "www-data", cookie, method: "POST"));
                Assert.DoesNotContain("Cached Time Zone", saved);
                Assert.Contains("[MwModule] Added to cache, value: Pacific Standard Time", saved);
            }
            Assert.DoesNotContain("Valid User", Traced(() => Send("?ae=Options&cmd=Regional", "www-data", cookie)));
            string changed = Traced(() => Send("?ae=Options&cmd=Regional", "www-data", cookie, method: "POST", form: "timeZone=UTC"));
            Assert.Contains("[MwModule] Added to cache, value: UTC", changed);
            Assert.Contains("[MwModule] Cached Time Zone is: UTC", Traced(() => Send("?ae=Calendar&cmd=contents", "www-data", cookie)));
        }

        [Fact]
        public void ProxiedRequestGetsTheZoneHeaderCachedAtEndOfRequest()
        {
            string cookie = Session();
            HttpResponseMessage response = null;
            // The lambda stores the response so its X-MWTz header can be read after Traced
            // disposes it; Dispose releases the content, and the parsed headers stay readable.
            string log = Traced(() => response = Send("?ae=Folder", "www-data", cookie, "X-OWA-ProxySid: S-1-5-21-1"));
            Assert.Equal("Pacific Standard Time", response.Headers.GetValues("X-MWTz").Single());
            Assert.Contains("tz retrieved from the header is: Pacific Standard Time", log);
            Assert.Contains("[MwModule] Added to cache, value: Pacific Standard Time", log);
        }

        [Fact]
        public void OpeningAnItemIsIgnored()
        {
            // Opening an item is logged by its raw url but never reaches the user check.
            string log = Traced(() => Send("?ae=Item&cmd=open&id=1", "nobody", Session()));
            Assert.Contains("raw url: /owa/?ae=Item&cmd=open&id=1", log);
            Assert.DoesNotContain("Valid User", log);
        }

        [Fact]
        public void SessionIdComesFromUserContextThenSessionIdCookieThenUserName()
        {
            // A non-empty UserContext wins. An empty one falls back to the sessionid cookie, and
            // with no cookie at all the user name is used.
            Assert.Contains("session id: uc1", Traced(() => Send("?ae=Folder", "nobody", "UserContext=uc1; sessionid=s1")));
            Assert.Contains("session id: s1", Traced(() => Send("?ae=Folder", "nobody", "UserContext=; sessionid=s1")));
            Assert.Contains("session id: nobody", Traced(() => Send("?ae=Folder", "nobody")));
        }

        [Fact]
        public void QueryKeysMatchByPrefixIgnoringCaseAndLastOneWins()
        {
            // Keys match ignoring case, and the later ae value counts. Item then folder is treated
            // as a folder request, while Folder then Item with CMD=open is treated as opening an
            // item.
            Assert.Contains("Valid User", Traced(() => Send("?AE=Item&ae=folder", "nobody", Session())));
            Assert.DoesNotContain("Valid User", Traced(() => Send("?ae=Folder&AE=Item&CMD=open", "nobody", Session())));
        }

        [Fact]
        public void UserNameFormsAreReducedToTheAccount()
        {
            // Looks up a non-public instance method. Exceptions thrown inside a reflected call
            // arrive wrapped in TargetInvocationException, which is why the last two cases assert
            // that type.
            MethodInfo extract = typeof(MwModule).GetMethod("ExtractUserName", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<string, string> name = login => (string)extract.Invoke(new MwModule(), new object[] { login });
            // A domain prefix with either slash and a suffix after @ are removed, and empty input
            // stays empty. A separator with nothing on the account side throws.
            Assert.Equal("nobody", name("DOMAIN\\nobody"));
            Assert.Equal("nobody", name("DOMAIN/nobody"));
            Assert.Equal("nobody", name("nobody@example.com"));
            Assert.Equal("nobody", name("nobody"));
            Assert.Equal("", name(""));
            Assert.Throws<TargetInvocationException>(() => name("DOMAIN\\"));
            Assert.Throws<TargetInvocationException>(() => name("nobody@"));
        }
    }
}
