using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sellalin.Exchange.Data;
using Sellalin.Exchange.Data.ews;
using Sellalin.Exchange.Web.UI;
using Sellalin.Exchange.Web.UI.Print;
using Sellalin.Web.UI;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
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
            // xUnit creates an instance for each test, so this runs before the first test of the
            // class builds any control; the call only has to touch the log for its setup to happen
            // now.
            Sellalin.Shared.Utils.LogUtil.Log(Sellalin.Logging.LoggingLevel.Debug, "CalendarRulesTests", "start");
        }

        private class GridControl : MwCalendarPrintGridControl
        {
            public void LoadGridMonth()
            {
                // LoadMonthMode is protected; this wrapper lets GridMonthIsTheLocalMonth run the
                // print grid's month loading on its own.
                LoadMonthMode();
            }
        }

        private class Control : MwCalendarViewBaseControl
        {
            public void LoadBase()
            {
                // OnLoad is called directly, without a page, so StartUtc and EndUtc are computed
                // from the properties Make set.
                OnLoad(EventArgs.Empty);
            }

            public List<Appointment> Read(DateTime startUtc, DateTime endUtc)
            {
                // The window is set by hand instead of through OnLoad, so the read covers exactly
                // the UTC range the test passes.
                StartUtc = startUtc;
                EndUtc = endUtc;
                return ReadCalendarItems(new EWSDataProvider(ExchangeVersionType.Exchange2007_SP1, ConnectionType.ServiceAccount,
                    "http://127.0.0.1:8083/EWS/exchange.asmx", "", "service", "secret", "EXAMPLE"), true);
            }
        }

        private static T Make<T>(ViewType mode) where T : MwCalendarViewBaseControl, new()
        {
            // 13 March 2024 is a Wednesday. W. Europe Standard Time stays at UTC+1 until summer
            // time starts on 31 March, so local midnights appear as 23:00 UTC in the expected
            // ranges.
            return new T { TimeZone = "W. Europe Standard Time", FirstDayOfWeek = DayOfWeek.Monday, SelectedLocalDate = new DateTime(2024, 3, 13), Mode = mode };
        }

        private static List<string> Portions(string start, string end, string from, string to)
        {
            Appointment appointment = new Appointment { Start = DateTime.Parse(start), End = DateTime.Parse(end) };
            // Each portion is written as day of month and time, for example 13 22:00-14 00:00, so
            // one assertion can compare the whole list.
            return appointment.Portion(DateTime.Parse(from), DateTime.Parse(to)).Select(p => p.StartPortion.ToString("dd HH:mm") + "-" + p.EndPortion.ToString("dd HH:mm")).ToList();
        }

        [Fact]
        public void PortionsSplitAtMidnights()
        {
            // 22:00 to 02:00 splits at midnight into two portions. An end exactly at midnight
            // gives one portion, with no empty one for the 14th. A month-long appointment is
            // clipped to the window from the 11th to the 13th, leaving two whole days.
            Assert.Equal(new[] { "13 22:00-14 00:00", "14 00:00-14 02:00" }, Portions("2024-03-13 22:00", "2024-03-14 02:00", "2024-03-11", "2024-03-18"));
            Assert.Equal(new[] { "13 22:00-14 00:00" }, Portions("2024-03-13 22:00", "2024-03-14 00:00", "2024-03-11", "2024-03-18"));
            Assert.Equal(new[] { "11 00:00-12 00:00", "12 00:00-13 00:00" }, Portions("2024-03-01 08:00", "2024-04-02 08:00", "2024-03-11", "2024-03-13"));
        }

        /// <summary>
        /// Month covers six weeks from Monday 26 February, the Monday on or before 1 March; the
        /// expected end is exactly 42 days after the start in UTC, so it stays at 23:00 although
        /// April is in summer time.
        /// </summary>
        [Theory]
        [InlineData(ViewType.Day, "2024-03-12T23:00", "2024-03-13T23:00")]
        [InlineData(ViewType.WorkWeek, "2024-03-10T23:00", "2024-03-15T23:00")]
        [InlineData(ViewType.Week, "2024-03-10T23:00", "2024-03-17T23:00")]
        [InlineData(ViewType.Week2Column, "2024-03-10T23:00", "2024-03-17T23:00")]
        [InlineData(ViewType.Month, "2024-02-25T23:00", "2024-04-07T23:00")]
        public void ViewRangesForADateAndWeekStart(ViewType mode, string start, string end)
        {
            // Day maps local 13 March 00:00–24:00 at UTC+1 to 12 March 23:00 to 13 March 23:00.
            // The weeks start at Monday 11 March (10 March 23:00 UTC); the work week ends after
            // Friday and the week after Sunday.
            Control control = Make<Control>(mode);
            control.LoadBase();
            Assert.Equal(start + " " + end, control.StartUtc.ToString("yyyy-MM-ddTHH:mm") + " " + control.EndUtc.ToString("yyyy-MM-ddTHH:mm"));
        }

        [Fact]
        public void GridMonthIsTheLocalMonth()
        {
            GridControl control = Make<GridControl>(ViewType.Month);
            control.LoadGridMonth();
            // The grid month is just March in local time. 1 March 00:00 at UTC+1 is 29 February
            // 23:00, and 1 April 00:00 at UTC+2, after the switch on 31 March, is 31 March 22:00.
            Assert.Equal(new DateTime(2024, 2, 29, 23, 0, 0), control.StartUtc);
            Assert.Equal(new DateTime(2024, 3, 31, 22, 0, 0), control.EndUtc);
        }

        [Fact]
        public void StandInsAnswerReadsBackThroughReadCalendarItems()
        {
            Control control = Make<Control>(ViewType.Week);
            control.Mailbox = "nobody@example.com";
            // Occurrences of a recurring item share a subject, so grouping keeps the first of
            // each; items without a subject go under the empty string.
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
            // This item must not come back in the week read here.
            Assert.False(items.ContainsKey("Customer call with a rather long subject line"));
        }
    
        private static List<Appointment> Sample(params string[] spans)
        {
            // Each span is subject|start|end, and the parsed times are the wall-clock times that
            // the views lay out.
            return spans.Select(span => span.Split('|')).Select(p => new Appointment { Subject = p[0], Start = DateTime.Parse(p[1]), End = DateTime.Parse(p[2]) }).ToList();
        }

        [Fact]
        public void DayViewPlacesItemsInTheirSlots()
        {
            // Two days at 30-minute intervals give 48 slot rows below one header row, each slot
            // 20px high.
            ScheduleDayView view = new ScheduleDayView { VisibleDate = new DateTime(2024, 3, 11), Days = 2, IntervalMin = 30 };
            List<string> cells = new List<string>();
            view.ScheduleItemRender += (sender, e) =>
            {
                TableRow row = (TableRow)e.Cell.Parent;
                // Subtracting the header row gives the slot, so slot 18 is 09:00 (18 × 30
                // minutes).
                int slot = ((Table)row.Parent).Rows.GetRowIndex(row) - 1;
                cells.Add(String.Format("{0} slot {1} rows {2} {3}px lane {4}{5}", e.Item.Name, slot, e.Cell.RowSpan, e.Cell.Height.Value,
                    row.Cells.GetCellIndex(e.Cell), e.IsOffsetCell ? " offset" : ""));
            };
            // off (09:15–10:45) is widened to whole slots, 09:00–11:00 in four rows, beside on.
            // night is cut at midnight into slots 46–47 on the 11th and slots 0–1 on the 12th.
            view.DataSource = Sample("off|2024-03-11 09:15|2024-03-11 10:45", "on|2024-03-11 09:00|2024-03-11 10:00",
                "later|2024-03-11 10:00|2024-03-11 10:30", "night|2024-03-11 23:00|2024-03-12 01:00");
            view.DataBind();
            // The sort only moves the slot-0 cell to the end; OrderBy is stable, so the other
            // cells keep the order they were rendered in.
            Assert.Equal(new[]
            {
                "on slot 18 rows 2 40px lane 1",
                "off slot 18 rows 4 80px lane 2 offset",
                "later slot 20 rows 1 20px lane 1",
                "night slot 46 rows 2 40px lane 1",
                "night slot 0 rows 2 40px lane 3 offset"
            }, cells.OrderBy(c => c.Contains("slot 0 ")).ToArray());
            Table table = (Table)view.Controls[0];
            // The first day's header spans the two columns that on and off occupy side by side.
            Assert.Equal(2, table.Rows[0].Cells[1].ColumnSpan);
            Assert.Equal(1 + 48, table.Rows.Count);
        }

        [Fact]
        public void DayViewPutsMultiDayAndAllDayItemsInARowOfTheirOwn()
        {
            // Three days, 12 to 14 March, at hourly intervals: one header row, two rows for the
            // long items and 24 hour rows.
            ScheduleDayView view = new ScheduleDayView { VisibleDate = new DateTime(2024, 3, 12), Days = 3, IntervalMin = 60 };
            List<string> cells = new List<string>();
            view.ScheduleItemRender += (sender, e) => cells.Add(e.Item.Name + " span " + e.Cell.ColumnSpan + (e.IsOffsetCell ? " offset" : ""));
            List<Appointment> items = Sample("fair|2024-03-11 13:00|2024-03-13 12:00", "holiday|2024-03-14 00:00|2024-03-15 00:00");
            items[1].Isallday = true;
            view.DataSource = items;
            view.DataBind();
            // fair starts on the 11th, before the visible days, so it spans only the 12th and 13th
            // and is expected to be marked offset; holiday is all-day on the 14th and spans one
            // column.
            Assert.Equal(new[] { "fair span 2 offset", "holiday span 1" }, cells);
            Assert.Equal(1 + 2 + 24, ((Table)view.Controls[0]).Rows.Count);
        }

        private static List<string> WeekDays(ScheduleWeekView view)
        {
            List<string> days = new List<string>();
            // Each day is recorded as dd:names, with the names in the order the view hands them
            // over.
            view.DayRender += (sender, e) => days.Add(e.DayEventArgs.Day.Date.ToString("dd") + ":" + String.Join(",", e.ScheduleItems.Select(i => i.Name)));
            view.VisibleDate = new DateTime(2024, 3, 13);
            view.FirstDayOfWeek = FirstDayOfWeek.Monday;
            view.DataSource = Sample("night|2024-03-13 23:00|2024-03-14 01:00", "fair|2024-03-14 13:00|2024-03-16 12:00", "early|2024-03-14 08:00|2024-03-14 09:00");
            view.DataBind();
            return days;
        }

        [Fact]
        public void WeekViewsHandEachDayOfTheWeekItsItems()
        {
            // night crosses midnight and appears on the 13th and 14th, while fair runs from the
            // 14th to the 16th. On the 14th the items come ordered by start. The plain week's day
            // order is not checked, so both sides are sorted.
            Assert.Equal(new[] { "11:", "12:", "13:night", "14:night,early,fair", "15:fair", "16:fair", "17:" }.OrderBy(d => d), WeekDays(new ScheduleWeekView()).OrderBy(d => d));
            // The two-column view renders row by row, with Monday to Thursday down the left column
            // beside Friday to Sunday, giving 11, 15, 12, 16, 13, 17, 14.
            Assert.Equal(new[] { "11:", "15:fair", "12:", "16:fair", "13:night", "17:", "14:night,early,fair" },
                WeekDays(new ScheduleWeek2ColumnView()));
        }

        [Fact]
        public void MonthViewHandsEachCalendarDayItsItems()
        {
            ScheduleMonthView view = new ScheduleMonthView();
            // March 2024 starts on a Friday, so with Monday first the grid opens on 26 February
            // and its 42 days run to 7 April.
            view.Calendar.VisibleDate = new DateTime(2024, 3, 1);
            view.Calendar.FirstDayOfWeek = FirstDayOfWeek.Monday;
            Dictionary<DateTime, string> days = new Dictionary<DateTime, string>();
            view.DayRender += (sender, e) => days[e.DayEventArgs.Day.Date] = String.Join(",", e.ScheduleItems.Select(i => i.Name));
            view.DataSource = Sample("night|2024-03-13 23:00|2024-03-14 01:00", "april|2024-04-01 09:00|2024-04-01 10:00");
            view.DataBind();
            // The days are collected only after RenderControl, so the view is rendered into a
            // throwaway writer.
            view.RenderControl(new HtmlTextWriter(new StringWriter()));
            Assert.Equal(42, days.Count);
            Assert.Equal(new DateTime(2024, 2, 26), days.Keys.Min());
            Assert.Equal("night", days[new DateTime(2024, 3, 13)]);
            Assert.Equal("night", days[new DateTime(2024, 3, 14)]);
            Assert.Equal("april", days[new DateTime(2024, 4, 1)]);
            // Only the 13th, the 14th and 1 April carry items; the April item shows because the
            // grid reaches into April.
            Assert.Equal(3, days.Values.Count(v => v != ""));
        }
}
}
