/*
 * Tests the print web form in its HTML output and in its JPEG output. Html forces mwpvfmt=0 and
 * returns markup for regex checks. Jpeg asserts the content type and returns the decoded image's
 * size. Some tests change a per-session hour increment before printing. One counts FindItem lines
 * in the ews.log file to see when data is fetched again, and one sends parallel requests to fill
 * the rendering queue.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;
using static Sellalin.Tests.SiteClient;

namespace Sellalin.Tests
{
    public class ViewsTests
    {
        private const string Page = "MwCalendarPrintWebForm.aspx?";

        private static string Html(string query, string user = null, string cookie = null)
        {
            // mwpvfmt=0 comes before the caller's query, so the caller's parameters follow it in
            // the URL.
            return Text(Send(Page + "mwpvfmt=0&" + query, user, cookie));
        }

        private static Size Jpeg(string query)
        {
            // Sent with no user or cookie, so each image request has no session of its own.
            HttpResponseMessage response = Send(Page + query);
            Assert.Equal("image/jpeg", response.Content.Headers.ContentType.MediaType);
            // The bytes are wrapped in a MemoryStream and decoded with System.Drawing. The image
            // is disposed once its size has been read.
            using (Image image = Image.FromStream(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result)))
            {
                return image.Size;
            }
        }

        [Fact]
        public void DayPrintsRowsOfTheUsersHourIncrement()
        {
            string cookie = "UserContext=" + Guid.NewGuid().ToString("N");
            string page = Html("mwpvt=d&yr=2024&mn=3&dy=11", "nobody", cookie);
            // The default increment of 30 minutes gives 48 time rows a day. After the mwcpuop=2
            // request under the same cookie the increment is 15, and the rows double to 96.
            Assert.Equal(48, Matches(page, "<td class=\"(mwDVTime)\">").Length);
            Assert.Equal(new[] { "Monday 11" }, Matches(page, "<td class=\"mwDVDayHdr\"[^>]*>(.*?)</td>"));
            Assert.Contains("title=\"09:00-10:00 Project review\"", page);
            Assert.Contains("<b>Project review</b> <i>Room 4.01</i>", page);
            Assert.Contains("<b>(No subject)</b>", page);
            Send("?mwcpif=1&cmd=contents&mwcpuop=2", "nobody", cookie).Dispose();
            Assert.Equal(96, Matches(Html("mwpvt=d&yr=2024&mn=3&dy=11", "nobody", cookie), "<td class=\"(mwDVTime)\">").Length);
        }

        [Fact]
        public void WeekViewsStartWhereTheyShould()
        {
            Func<string, string, string[]> days = (query, user) => Matches(Html(query, user), "<td class=\"mwDVDayHdr\"[^>]*>(.*?)</td>");
            // The work week covers Monday to Friday. The full week has 7 days and starts on Monday
            // for nobody but on Sunday for www-data, so the first day of the week follows the
            // user.
            Assert.Equal(new[] { "Monday 11", "Tuesday 12", "Wednesday 13", "Thursday 14", "Friday 15" }, days("mwpvt=ww&yr=2024&mn=3&dy=13", "nobody"));
            Assert.Equal("Monday 11", days("mwpvt=w&yr=2024&mn=3&dy=13", "nobody").First());
            Assert.Equal(7, days("mwpvt=w&yr=2024&mn=3&dy=13", "nobody").Length);
            Assert.Equal("Sunday 10", days("mwpvt=w&yr=2024&mn=3&dy=13", "www-data").First());
        }

        [Fact]
        public void WeekInTwoColumnsAndMonthShowEachDaysItems()
        {
            string week = Html("mwpvt=w2&yr=2024&mn=3&dy=13");
            // Each match is a table row with a day heading cell, a day cell and another day
            // heading; three such rows are expected. The first row must open with Monday and end
            // with Friday.
            string[] rows = Matches(week, "(<td class=\"mwWVDayHdr\">\\w+ \\d+</td><td class=\"mwWVDay\"[^>]*>.*?</td><td class=\"mwWVDayHdr\">\\w+ \\d+</td>)");
            Assert.Equal(3, rows.Length);
            Assert.StartsWith("<td class=\"mwWVDayHdr\">Monday 11</td>", rows[0]);
            Assert.EndsWith("<td class=\"mwWVDayHdr\">Friday 15</td>", rows[0]);
            Assert.Contains("title=\"22:00-02:00 Server maintenance\"", week);
            Assert.Contains("15:00-16:00 (No subject)</a>", week);
            // The navigation links step a week either way, from requested day 13 back to day 6 and
            // forward to day 20, around the label of the displayed week.
            Assert.Contains("onClkD(2024,3,6);\" href=\"#\">&lt;</a>&#160;&#160;&#160;March 11 - March 17&#160;&#160;&#160;<a class=\"mwCVNav\" onclick=\"return onClkD(2024,3,20);", week);
            string month = Html("mwpvt=m&yr=2024&mn=3&dy=13");
            // Long subjects are cut short with an ellipsis. An all-day item prints with no time,
            // leaving only the leading space. The same item appears when the month is requested
            // from day 1.
            Assert.Contains("<div class=\"mwMVEvtTxt\">09:15 Customer call with a rather...</div>", month);
            Assert.Matches("<span>[^<]*March[^<]*</span>", month);
            Assert.Contains("<div class=\"mwMVEvtTxt\"> Company holiday</div>", month);
            Assert.Contains("<div class=\"mwMVEvtTxt\">15:00 (No subject)</div>", month);
            Assert.Contains("<div class=\"mwMVEvtTxt\">09:15 Customer call with a rather...</div>", Html("mwpvt=m&yr=2024&mn=3&dy=1"));
        }

        [Fact]
        public void ItemsShowStatusOrganizerAndIcons()
        {
            string page = Html("mwpvt=w&yr=2024&mn=3&dy=13");
            Assert.Contains("<b>Budget planning</b> <i>Board room</i>; Dana Emon</a>", page);
            // Items spanning three rows carry the tentative and out-of-office classes.
            Assert.Contains("<td rowspan=\"3\" class=\"mwDVEvtTnt\">", page);
            Assert.Contains("<td rowspan=\"3\" class=\"mwDVEvtOof\">", page);
            Assert.Contains("<table class=\"mwDVEvtAd\"", page);
            Assert.Contains("alt=\"Private appointment\"", page);
            Assert.Contains("alt=\"Recurrence\"", page);
            Assert.Contains("alt=\"Recurrence exception\"", page);
            Assert.Contains("alt=\"Attachment\"", page);
            Assert.Contains("id=\"lnkOpnAppt\">22:00-02:00 <b>Server maintenance</b>", page);
        }

        [Fact]
        public void IdPrintsAnotherFolder()
        {
            // The id is passed as given; the page must show that folder's items and none from the
            // default calendar.
            string page = Html("mwpvt=ww&yr=2024&mn=3&dy=13&id=U3x3ZWJkYXRhQGV4YW1wbGUuY29tfGNhbGVuZGFy");
            Assert.Contains("<b>Design review</b>", page);
            Assert.DoesNotContain("Project review", page);
        }

        [Fact]
        public void JpegHasTheAskedWidthAtMostTheConfiguredOneAndTurnsToLandscape()
        {
            // The width follows mwpviw up to 1024, and a larger request is clamped to it.
            // mwpvorn=2 must swap the portrait width and height exactly.
            Size portrait = Jpeg("mwpvt=d&yr=2024&mn=3&dy=11&mwpviw=700");
            Assert.Equal(700, portrait.Width);
            Assert.Equal(1024, Jpeg("mwpvt=d&yr=2024&mn=3&dy=11&mwpviw=5000").Width);
            Size landscape = Jpeg("mwpvt=d&yr=2024&mn=3&dy=11&mwpviw=700&mwpvorn=2");
            Assert.Equal(new Size(portrait.Height, portrait.Width), landscape);
        }

        [Fact]
        public void KeptImageIsServedOnceForTheSameUserAndRequest()
        {
            string ews = Path.Combine(Root, "run", "ews.log");
            Func<int> reads = () => File.ReadAllLines(ews).Count(l => l.StartsWith("FindItem"));
            // A fresh mwpvtm value means no earlier image can match. The first request fetches
            // once. The identical second request is served from the kept image without a fetch,
            // and the third fetches again because the kept image was handed out only once.
            string query = "mwpvt=d&yr=2024&mn=3&dy=12&mwpviw=600&mwpvtm=" + Guid.NewGuid().ToString("N");
            int before = reads();
            Jpeg(query);
            Assert.Equal(before + 1, reads());
            Assert.Equal(600, Jpeg(query).Width);
            Assert.Equal(before + 1, reads());
            Jpeg(query);
            Assert.Equal(before + 2, reads());
        }

        [Fact]
        public void ErrorsComeBackAsTheErrorImageInJpegMode()
        {
            // A 1024 by 39 image is what every error produces in JPEG mode; the same invalid date
            // in HTML mode shows the error text.
            Assert.Equal(new Size(1024, 39), Jpeg("yr=2023&mn=2&dy=30"));
            Assert.Contains("<span id=\"lblError\">The print request has invalid parameters.</span>", Html("yr=2023&mn=2&dy=30"));
        }

        [Fact]
        public void MoreRequestsThanTheQueueAllowsGetTheBusyError()
        {
            // Ten month images are requested at once, each with a distinct n so none can share a
            // kept image. At least one must come back as the 1024 by 39 error image and at least
            // one must render at the asked width of 800.
            Size[] sizes = Enumerable.Range(0, 10).Select(i => Task.Run(() => Jpeg("mwpvt=m&yr=2024&mn=3&dy=11&mwpviw=800&n=" + i)))
                .ToArray().Select(t => t.Result).ToArray();
            Assert.Contains(new Size(1024, 39), sizes);
            Assert.Contains(sizes, s => s.Width == 800);
        }
    }
}
