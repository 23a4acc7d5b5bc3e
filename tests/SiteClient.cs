/*
 * Shared helpers that every test class imports statically. They send HTTP requests to the running
 * site, read response bodies, capture what the trace log gained around one request, and pull
 * values out of HTML. Parallel test runs are turned off for the whole assembly, because tests read
 * the shared log files by offset and change per-session settings on the one site.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sellalin.Tests
{
    /// <summary>
    /// Requests to the site that the README's start command runs, signed in as a user of the OWA
    /// stand-in; the trace log's lines that a request wrote come back with its answer.
    /// </summary>
    public static class SiteClient
    {
        /// <summary>
        /// Walks up from the test binaries until a directory holds Sellalin.slnx. If none does,
        /// GetDirectoryName ends up returning null and Path.Combine throws, so the type fails to
        /// initialise.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The port comes from OWA_PORT and is 8080 when that variable is unset.
        /// </summary>
        public static readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("OWA_PORT") ?? "8080") + "/owa/";
        /// <summary>
        /// Cookie handling is off, so the Cookie header passed to Send is the only cookie sent, and
        /// nothing carries over from one test to the next.
        /// </summary>
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false });

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Sellalin.slnx")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        public static HttpResponseMessage Send(string pathAndQuery, string user = null, string cookie = null, string header = null, string method = "GET", string form = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), Url + pathAndQuery);
            if (user != null)
            {
                // Basic authentication with the given user name and an empty password, the Base64
                // of "user:".
                request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":")));
            }
            if (cookie != null)
            {
                request.Headers.Add("Cookie", cookie);
            }
            if (header != null)
            {
                // Splits at the first ": " only, so a value containing that sequence stays whole.
                // A header string without it has no second element and throws.
                string[] nameValue = header.Split(new[] { ": " }, 2, StringSplitOptions.None);
                request.Headers.Add(nameValue[0], nameValue[1]);
            }
            if (form != null)
            {
                request.Content = new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded");
            }
            // .Result blocks until the response arrives, so every helper here is synchronous.
            return client.SendAsync(request).Result;
        }

        public static string Text(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>What the site's trace log gained while the request ran.</summary>
        public static string Traced(Func<HttpResponseMessage> request)
        {
            string log = Path.Combine(Root, "site", "trace.log");
            // The length is read before the request, so only bytes appended while it ran are
            // returned. FileShare.ReadWrite lets the file open while the site still holds it for
            // writing.
            long before = new FileInfo(log).Length;
            request().Dispose();
            using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(before, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>The first group of each match of the pattern in the page.</summary>
        public static string[] Matches(string page, string pattern)
        {
            // Returns group 1 of every match, so each pattern passed here needs a capture group.
            return Regex.Matches(page, pattern).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        public static string Field(string page, string name)
        {
            string start = "<dd id=\"" + name + "\">";
            int at = page.IndexOf(start) + start.Length;
            // Reads the raw text between the first dd with that id and the next </dd>; any markup
            // inside comes back as is.
            return page.Substring(at, page.IndexOf("</dd>", at) - at);
        }
    }
}
