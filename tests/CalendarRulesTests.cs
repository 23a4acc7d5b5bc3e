using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sellalin.Exchange.Data;
using Sellalin.Exchange.Data.ews;
using Sellalin.Exchange.Web.UI;
using Sellalin.Exchange.Web.UI.Print;
using Xunit;
using ViewType = Sellalin.Exchange.Web.UI.MwCalendarViewBaseControl.ViewType;

namespace Sellalin.Tests
{
    public class CalendarRulesTests
    {
        /// <summary>
        /// Once a control is made, Mono's System.Web takes the configuration over and looks for a
        /// web.config; the log is set up from the test assembly's configuration before that.
        /// </summary>
        static CalendarRulesTests()
        {
            Sellalin.Shared.Utils.LogUtil.Log(Sellalin.Logging.LoggingLevel.Debug, "CalendarRulesTests", "start");
        }

        private class GridControl : MwCalendarPrintGridControl
        {
            public void LoadGridMonth()
            {
                LoadMonthMode();
            }
        }

        private class Control : MwCalendarViewBaseControl
        {
            public void LoadBase()
            {
                OnLoad(EventArgs.Empty);
            }

            public List<Appointment> Read(DateTime startUtc, DateTime endUtc)
            {
                StartUtc = startUtc;
                EndUtc = endUtc;
                return ReadCalendarItems(new EWSDataProvider(ExchangeVersionType.Exchange2007_SP1, ConnectionType.ServiceAccount,
                    "http://127.0.0.1:8083/EWS/exchange.asmx", "", "service", "secret", "EXAMPLE"), true);
            }
        }

        private static T Make<T>(ViewType mode) where T : MwCalendarViewBaseControl, new()
        {
            return new T { TimeZone = "W. Europe Standard Time", FirstDayOfWeek = DayOfWeek.Monday, SelectedLocalDate = new DateTime(2024, 3, 13), Mode = mode };
        }

        private static List<string> Portions(string start, string end, string from, string to)
        {
            Appointment appointment = new Appointment { Start = DateTime.Parse(start), End = DateTime.Parse(end) };
            return appointment.Portion(DateTime.Parse(from), DateTime.Parse(to)).Select(p => p.StartPortion.ToString("dd HH:mm") + "-" + p.EndPortion.ToString("dd HH:mm")).ToList();
        }

        [Fact]
        public void PortionsSplitAtMidnights()
        {
            Assert.Equal(new[] { "13 22:00-14 00:00", "14 00:00-14 02:00" }, Portions("2024-03-13 22:00", "2024-03-14 02:00", "2024-03-11", "2024-03-18"));
            Assert.Equal(new[] { "13 22:00-14 00:00" }, Portions("2024-03-13 22:00", "2024-03-14 00:00", "2024-03-11", "2024-03-18"));
            Assert.Equal(new[] { "11 00:00-12 00:00", "12 00:00-13 00:00" }, Portions("2024-03-01 08:00", "2024-04-02 08:00", "2024-03-11", "2024-03-13"));
        }

        [Theory]
        [InlineData(ViewType.Day, "2024-03-12T23:00", "2024-03-13T23:00")]
        [InlineData(ViewType.WorkWeek, "2024-03-10T23:00", "2024-03-15T23:00")]
        [InlineData(ViewType.Week, "2024-03-10T23:00", "2024-03-17T23:00")]
        [InlineData(ViewType.Week2Column, "2024-03-10T23:00", "2024-03-17T23:00")]
        [InlineData(ViewType.Month, "2024-02-26T00:00", "2024-04-08T00:00")]
        public void ViewRangesForADateAndWeekStart(ViewType mode, string start, string end)
        {
            Control control = Make<Control>(mode);
            control.LoadBase();
            Assert.Equal(start + " " + end, control.StartUtc.ToString("yyyy-MM-ddTHH:mm") + " " + control.EndUtc.ToString("yyyy-MM-ddTHH:mm"));
        }

        [Fact]
        public void GridMonthIsTheLocalMonth()
        {
            GridControl control = Make<GridControl>(ViewType.Month);
            control.LoadGridMonth();
            Assert.Equal(new DateTime(2024, 2, 29, 23, 0, 0), control.StartUtc);
            Assert.Equal(new DateTime(2024, 3, 31, 22, 0, 0), control.EndUtc);
        }

        [Fact]
        public void StandInsAnswerReadsBackThroughReadCalendarItems()
        {
            Control control = Make<Control>(ViewType.Week);
            control.Mailbox = "nobody@example.com";
            Dictionary<string, Appointment> items = control.Read(new DateTime(2024, 3, 10, 23, 0, 0, DateTimeKind.Utc), new DateTime(2024, 3, 17, 23, 0, 0, DateTimeKind.Utc))
                .GroupBy(a => a.Subject ?? "").ToDictionary(g => g.Key, g => g.First());
            Assert.Equal(new DateTime(2024, 3, 11, 9, 0, 0), items["Project review"].Start);
            Assert.Equal("Busy", items["Project review"].Status);
            Assert.Equal("Agenda:\n1. Status of the release\n2. Open issues", items["Project review"].Body.Replace("\r\n", "\n"));
            Assert.Equal("S|nobody@example.com|n01", Encoding.UTF8.GetString(Convert.FromBase64String(items["Project review"].Id)));
            Assert.True(items["Company holiday"].Isallday);
            Assert.Equal("Free", items["Company holiday"].Status);
            Assert.Equal("OOF", items["Trade fair"].Status);
            Assert.Equal("Tentative", items["Budget planning"].Status);
            Assert.True(items["Doctor"].Isprivate);
            Assert.True(items["Budget planning"].HasAttachments && items["Budget planning"].IsMeeting);
            Assert.Equal("Dana Emon", items["Budget planning"].Organizer);
            Assert.Equal("", items["Doctor"].Organizer);
            Assert.Equal("Occurrence", items["Daily stand-up"].RecurrenceType);
            Assert.Equal("Exception", items["Daily stand-up (moved)"].RecurrenceType);
            Assert.True(items["Daily stand-up (moved)"].IsRecurring);
            Assert.Equal("Single", items["Doctor"].RecurrenceType);
            Assert.False(items.ContainsKey("Customer call with a rather long subject line"));
        }
    }
}
