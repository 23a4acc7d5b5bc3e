/*
 * Checks the printable grid page by requesting it over HTTP and reading values out of the returned
 * HTML with regular expressions. Grid builds the request. Cells and Days reduce the page to
 * arrays: the text of table cells of one class, or the day numbers of the day heading rows. Each
 * test compares those arrays against the items the site's calendar data is expected to hold. The
 * tests share no state beyond the running site and its data.
 */
using System;
using System.Linq;
using Xunit;
using static Sellalin.Tests.SiteClient;

namespace Sellalin.Tests
{
    public class GridTests
    {
        /// <summary>
        /// Calls Send with only the path and query, so the request carries no Authorization or
        /// Cookie header.
        /// </summary>
        private static string Grid(string query)
        {
            return Text(Send("MwCalendarPrintGridForm.aspx?" + query));
        }

        /// <summary>
        /// The lazy group ends each match at the first &lt;/td&gt;, so a cell holding a nested cell
        /// would be cut short there. Any markup inside the cell comes back unchanged, not as
        /// decoded text.
        /// </summary>
        private static string[] Cells(string page, string cssClass)
        {
            return Matches(page, "<td class=\"" + cssClass + "\"[^>]*>(.*?)</td>");
        }

        private static string[] Days(string page)
        {
            // Only headings with a weekday name, a comma, a day number and the month and year
            // written in the pattern match, so every test using it must ask for that month. The
            // colspan must also be a single digit.
            return Matches(page, "<tr class=\"mwGridDay\"><td colspan=\"\\d\">\\w+, (\\d+) March 2024</td>");
        }

        [Fact]
        public void ListPrintsTheWeeksPortionsGroupedByDayInStartOrder()
        {
            string page = Grid("mwpvt=w&yr=2024&mn=3&dy=13");
            // The view-name cells and user-name cells are compared as one two-element array, so an
            // extra cell of either class fails the test.
            Assert.Equal(new[] { "Week", "Nora Body" }, Cells(page, "mwPrnHdrView").Concat(Cells(page, "mwPrnHdrUser")));
            Assert.Contains("13 March 2024", Cells(page, "mwPrnHdrDate").Single());
            // A week request made on day 13 is expected to print six day headings, for days 11
            // through 16.
            Assert.Equal(new[] { "11", "12", "13", "14", "15", "16" }, Days(page));
            Assert.Contains("<tr class=\"mwGridDay\"><td colspan=\"3\">Monday, 11 March 2024</td></tr>", page);
            string[] times = Cells(page, "mwGridTime");
            string[] subjects = Cells(page, "mwGridSubj");
            // Take(4) ignores later cells. The fourth expected subject is an empty string: an item
            // with no subject prints an empty cell.
            Assert.Equal(new[] { "Project review", "Overlapping call", "Daily stand-up", "" }, subjects.Take(4));
            Assert.Equal("09:00 - 10:00", times[0]);
            // The maintenance item crosses midnight and prints as two consecutive rows. IndexOf
            // finds the first row, and Skip/Take reads it together with the next one, which starts
            // at 00:00.
            int maintenance = Array.IndexOf(subjects, "Server maintenance");
            Assert.Equal(new[] { "22:00 - 00:00", "00:00 - 02:00" }, times.Skip(maintenance).Take(2));
            Assert.Equal("Room 4.01", Cells(page, "mwGridLoc")[0]);
        }

        /// <summary>
        /// Each row gives a query, the expected header view name, and the first and last day
        /// numbers printed. The two-column week and a query without mwpvt expect an empty view
        /// name. The month view and the query without mwpvt both print from day 11 to day 25.
        /// </summary>
        [Theory]
        [InlineData("mwpvt=d&yr=2024&mn=3&dy=15", "Day", "15", "15")]
        [InlineData("mwpvt=ww&yr=2024&mn=3&dy=13", "Work Week", "11", "15")]
        [InlineData("mwpvt=w2&yr=2024&mn=3&dy=13", "", "11", "16")]
        [InlineData("mwpvt=m&yr=2024&mn=3&dy=13", "Month", "11", "25")]
        [InlineData("yr=2024&mn=3&dy=13", "", "11", "25")]
        public void EachViewPrintsItsRange(string query, string viewName, string firstDay, string lastDay)
        {
            string page = Grid(query);
            Assert.Equal(viewName, Cells(page, "mwPrnHdrView").Single());
            Assert.Equal(firstDay, Days(page).First());
            Assert.Equal(lastDay, Days(page).Last());
        }

        [Fact]
        public void MonthHeaderShowsYearAndMonthOnly()
        {
            // The month header must not contain the requested day number, 13.
            Assert.DoesNotContain("13", Cells(Grid("mwpvt=m&yr=2024&mn=3&dy=13"), "mwPrnHdrDate").Single());
        }

        [Fact]
        public void IdPrintsThatFolderInstead()
        {
            // The id value is passed as given. The second request, with a malformed id, still
            // prints the default calendar, whose first subject is Project review.
            string[] subjects = Cells(Grid("mwpvt=ww&yr=2024&mn=3&dy=13&id=U3x3ZWJkYXRhQGV4YW1wbGUuY29tfGNhbGVuZGFy"), "mwGridSubj");
            Assert.Equal(new[] { "Shared planning session", "Design review" }, subjects);
            Assert.Equal("Project review", Cells(Grid("mwpvt=ww&yr=2024&mn=3&dy=13&id=bogus"), "mwGridSubj").First());
        }

        [Fact]
        public void DetailPrintsBodyAndProperties()
        {
            // mwpvstyl=gd adds item bodies and labelled property lines, and a line break in a body
            // prints as <br/>. The last assertion shows that without it the same day prints no
            // body text.
            string page = Grid("mwpvt=d&yr=2024&mn=3&dy=15&mwpvstyl=gd");
            Assert.Contains("Please read the attached figures before the meeting.<br/>Bring your questions.", page);
            Assert.Contains("<span class=\"mwAPropLbl\">Organizer:</span>Dana Emon", page);
            Assert.Contains("<span class=\"mwAPropLbl\">Private:</span>Yes", page);
            Assert.Contains("<span class=\"mwAPropLbl\">Show time as:</span>OOF", page);
            Assert.DoesNotContain("Please read", Grid("mwpvt=d&yr=2024&mn=3&dy=15"));
        }

        [Fact]
        public void ErrorsGoToTheErrorPage()
        {
            // Day 30 of month 2 is not a real date, so the error page names Date as the failing
            // parameter. The second request sends an id that the store cannot resolve to a folder.
            string page = Grid("yr=2023&mn=2&dy=30");
            Assert.Contains("<span id=\"lblError\">The print request has invalid parameters.</span>", page);
            Assert.Contains("<span id=\"lblErrorDetail\">Date</span>", page);
            page = Grid("mwpvt=d&id=U3x3ZWJkYXRhQGV4YW1wbGUuY29tfGluYm94");
            Assert.Contains("<span id=\"lblError\">The calendar could not be retrieved from the server.</span>", page);
            Assert.Contains("<span id=\"lblErrorDetail\">The specified folder could not be found in the store.</span>", page);
        }
    }
}
