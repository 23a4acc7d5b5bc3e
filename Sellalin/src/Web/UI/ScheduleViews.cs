/*
 * Renders bound appointments as ASP.NET tables: a day view with time slots, a week view in one or
 * two columns, and a month view around the stock Calendar control. The table views share
 * ScheduleDataBoundControl, whose PerformDataBinding converts the data with ScheduleItem.Bind and
 * passes the sorted list to BuildTable. Cell content is left to events raised during building,
 * except that the day view writes the encoded name when ScheduleItemRender has no handler. The
 * month view instead keeps the list and answers the Calendar's DayRender callbacks at render time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;
using Calendar = System.Web.UI.WebControls.Calendar;

namespace Sellalin.Web.UI
{
    /// <summary>
    /// A view of the bound Appointments from VisibleDate on; it builds its table when it is bound.
    /// </summary>
    public abstract class ScheduleDataBoundControl : DataBoundControl
    {
        private DateTime visibleDate = DateTime.Today;
        private DateTime todaysDate = DateTime.Today;

        public DateTime VisibleDate
        {
            get { return visibleDate; }
            // Only the date part is kept, so comparisons such as day == TodaysDate match whatever
            // the time of day.
            set { visibleDate = value.Date; }
        }

        public DateTime TodaysDate
        {
            get { return todaysDate; }
            set { todaysDate = value.Date; }
        }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        protected override void PerformDataBinding(IEnumerable data)
        {
            // Each bind discards the previous table, so only the latest data is rendered.
            Controls.Clear();
            Table table = new Table();
            table.CellPadding = 0;
            table.CellSpacing = 0;
            table.Width = Unit.Percentage(100);
            BuildTable(table, ScheduleItem.Bind(data));
            Controls.Add(table);
        }

        protected abstract void BuildTable(Table table, List<ScheduleItem> items);

        /// <summary>
        /// text goes into the cell unencoded, which lets callers pass markup such as "&amp;nbsp;";
        /// a null text leaves the cell empty.
        /// </summary>
        protected static TableCell AddCell(TableRow row, string cssClass, string text)
        {
            TableCell cell = new TableCell();
            cell.CssClass = cssClass;
            if (text != null)
            {
                cell.Text = text;
            }
            row.Cells.Add(cell);
            return cell;
        }
    }

    /// <summary>
    /// Days columns from VisibleDate and a row per IntervalMin slot. A timed item's cell spans its
    /// slots, overlapping items stand side by side, and multi-day and all-day items have a row of
    /// their own above the slots.
    /// </summary>
    public class ScheduleDayView : ScheduleDataBoundControl
    {
        /// <summary>
        /// Pixel height of one slot row; an item cell is this times the number of slots it spans.
        /// </summary>
        public const int SlotHeight = 20;
        private int days = 1;
        private int intervalMin = 30;
        private string timeFormat = "HH:mm";

        public event ScheduleItemRenderEventHandler ScheduleItemRender;
        public event NavigationRenderEventHandler NavigationRender;

        public int Days
        {
            get { return days; }
            set { days = value; }
        }

        public int IntervalMin
        {
            get { return intervalMin; }
            set { intervalMin = value; }
        }

        public string TimeFormat
        {
            get { return timeFormat; }
            set { timeFormat = value; }
        }

        private class Placement
        {
            public ScheduleItem Item;
            public int FirstSlot;
            public int EndSlot;
            public int Lane;
        }

        protected override void BuildTable(Table table, List<ScheduleItem> items)
        {
            // Slots per day, for example 48 for 30 minutes. An interval that does not divide 1440
            // drops the remainder, so 7 gives 205 slots covering 1435 minutes, and 0 throws
            // DivideByZeroException.
            int slots = 24 * 60 / intervalMin;
            // Every day is placed before any row is built, because each day's lane count sets the
            // column spans of the header and the all-day rows.
            List<Placement>[] placements = new List<Placement>[days];
            int[] lanes = new int[days];
            for (int d = 0; d < days; d++)
            {
                placements[d] = Place(items, VisibleDate.AddDays(d), slots, out lanes[d]);
            }

            TableRow header = new TableRow();
            TableCell navigation = AddCell(header, "mwDVNav", null);
            if (NavigationRender != null)
            {
                NavigationRender(this, new NavigationRenderEventArgs(navigation, VisibleDate));
            }
            for (int d = 0; d < days; d++)
            {
                DateTime day = VisibleDate.AddDays(d);
                TableCell cell = AddCell(header, day == TodaysDate ? "mwDVDayHdr mwDVToday" : "mwDVDayHdr", day.ToString("dddd d", CultureInfo.CurrentCulture));
                // The header spans all lanes of its day so that it sits above that day's
                // side-by-side items.
                cell.ColumnSpan = lanes[d];
            }
            table.Rows.Add(header);

            // multi-day and all-day items, one row each, spanning the days they cover
            DateTime end = VisibleDate.AddDays(days);
            foreach (ScheduleItem item in ScheduleItem.Within(items, VisibleDate, end))
            {
                if (!item.IsMultiDay())
                {
                    continue;
                }
                TableRow row = new TableRow();
                table.Rows.Add(row);
                AddCell(row, "mwDVTime", null);
                // Subtracting one tick keeps an item that ends exactly at midnight out of the next
                // day. With VisibleDate on a Monday and five days, an all-day item from Monday
                // 00:00 to Wednesday 00:00 gives first 0 and last 1. An item from the previous
                // Saturday to Tuesday noon also gives first 0, by clamping, and last 1.
                int first = Math.Max(0, (item.Start.Date - VisibleDate).Days);
                int last = Math.Min(days - 1, (item.End.AddTicks(-1).Date - VisibleDate).Days);
                for (int d = 0; d < days; d++)
                {
                    // Days outside the item get an empty cell of their own width; days after first
                    // up to last get no cell, since the first cell spans them.
                    if (d < first || d > last)
                    {
                        AddCell(row, "mwDVAd", null).ColumnSpan = lanes[d];
                    }
                    else if (d == first)
                    {
                        TableCell cell = AddCell(row, "mwDVAd", null);
                        for (int i = first; i <= last; i++)
                        {
                            cell.ColumnSpan += lanes[i];
                        }
                        cell.Height = Unit.Pixel(SlotHeight);
                        // Offset when the item began before the first column it is drawn in, like
                        // the Saturday start above.
                        RenderItem(cell, item, item.Start < VisibleDate.AddDays(first));
                    }
                }
            }

            for (int s = 0; s < slots; s++)
            {
                TableRow row = new TableRow();
                table.Rows.Add(row);
                DateTime slotStart = VisibleDate.AddMinutes(s * intervalMin);
                // Only on-the-hour slots get a label: with 45 minutes, 00:00 and 03:00 are
                // labelled, while 00:45, 01:30 and 02:15 are not.
                AddCell(row, "mwDVTime", slotStart.Minute == 0 ? slotStart.ToString(timeFormat, CultureInfo.CurrentCulture) : "&nbsp;");
                for (int d = 0; d < days; d++)
                {
                    for (int lane = 0; lane < lanes[d]; lane++)
                    {
                        // A lane may hold an item that started in an earlier slot; that slot then
                        // gets no cell, because the item's RowSpan already fills it.
                        Placement covering = placements[d].Find(delegate(Placement p) { return p.Lane == lane && p.FirstSlot <= s && s < p.EndSlot; });
                        if (covering == null)
                        {
                            AddCell(row, "mwDVSlot", "&nbsp;");
                        }
                        else if (covering.FirstSlot == s)
                        {
                            TableCell cell = AddCell(row, "mwDVItem", null);
                            cell.RowSpan = covering.EndSlot - covering.FirstSlot;
                            cell.Height = Unit.Pixel(cell.RowSpan * SlotHeight);
                            // Offset when the item does not start exactly at this slot's time on
                            // day d. This happens for a 09:10 item drawn from the 09:00 slot, or
                            // for an item carried over from the previous evening.
                            RenderItem(cell, covering.Item, slotStart.AddDays(d) != covering.Item.Start);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The timed items of one day in whole slots, each in the first lane that is free from its
        /// first slot on.
        /// </summary>
        private List<Placement> Place(List<ScheduleItem> items, DateTime day, int slots, out int laneCount)
        {
            List<Placement> placements = new List<Placement>();
            List<int> laneEnds = new List<int>();
            // Items arrive in start order, so the first lane whose last item ends at or before
            // this one's first slot can take it. A from 09:00 to 10:00 and B from 09:30 to 10:30
            // need two lanes, while C from 10:00 to 11:00 reuses A's lane.
            foreach (ScheduleItem item in ScheduleItem.Within(items, day, day.AddDays(1)))
            {
                if (item.IsMultiDay())
                {
                    continue;
                }
                // Times are clamped to this day, so an item from the previous evening starts at
                // slot 0 and one running past midnight ends at the day's end.
                double from = Math.Max(0, (item.Start - day).TotalMinutes);
                double to = Math.Min(24 * 60, (item.End - day).TotalMinutes);
                Placement placement = new Placement();
                placement.Item = item;
                placement.FirstSlot = Math.Min(slots - 1, (int)Math.Floor(from / intervalMin));
                // With 30-minute slots, 09:10 to 10:20 gives from 550 and to 620, hence FirstSlot
                // 18 and EndSlot 21, three rows. The +1 minimum gives a zero-length item one row,
                // and the Min above keeps FirstSlot inside the slot rows.
                placement.EndSlot = Math.Max(placement.FirstSlot + 1, (int)Math.Ceiling(to / intervalMin));
                placement.Lane = laneEnds.FindIndex(delegate(int laneEnd) { return laneEnd <= placement.FirstSlot; });
                if (placement.Lane < 0)
                {
                    placement.Lane = laneEnds.Count;
                    // A new lane starts at 0 and is overwritten at once with this item's EndSlot.
                    laneEnds.Add(0);
                }
                laneEnds[placement.Lane] = placement.EndSlot;
                placements.Add(placement);
            }
            // At least one lane, so a day without timed items still gets one column.
            laneCount = Math.Max(1, laneEnds.Count);
            return placements;
        }

        private void RenderItem(TableCell cell, ScheduleItem item, bool isOffsetCell)
        {
            if (ScheduleItemRender != null)
            {
                ScheduleItemRender(this, new ScheduleItemRenderEventArgs(cell, item, isOffsetCell));
            }
            else
            {
                // Without a handler the item name is HTML-encoded, unlike text passed through
                // AddCell.
                cell.Text = System.Web.HttpUtility.HtmlEncode(item.Name);
            }
        }
    }

    /// <summary>
    /// The week that holds VisibleDate, from FirstDayOfWeek: a cell per day, each handed to
    /// DayRender with that day's items.
    /// </summary>
    public class ScheduleWeekView : ScheduleDataBoundControl
    {
        private FirstDayOfWeek firstDayOfWeek = FirstDayOfWeek.Default;
        private string caption;

        public event DayScheduleRenderEventHandler DayRender;

        public FirstDayOfWeek FirstDayOfWeek
        {
            get { return firstDayOfWeek; }
            set { firstDayOfWeek = value; }
        }

        public string Caption
        {
            get { return caption; }
            set { caption = value; }
        }

        protected virtual int Columns
        {
            get { return 1; }
        }

        public DateTime FirstDate
        {
            get
            {
                DayOfWeek first = FirstDayOfWeek.Default == firstDayOfWeek
                    ? CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek : (DayOfWeek)firstDayOfWeek;
                // Steps back to the nearest first day of the week: with Monday first, Wednesday
                // goes back 2 days, Sunday back 6 and Monday 0. Default falls back to the current
                // culture's setting; the other FirstDayOfWeek values share DayOfWeek's numbering,
                // which the cast relies on.
                return VisibleDate.AddDays(-(((int)VisibleDate.DayOfWeek - (int)first + 7) % 7));
            }
        }

        protected override void BuildTable(Table table, List<ScheduleItem> items)
        {
            if (!String.IsNullOrEmpty(caption))
            {
                TableRow captionRow = new TableRow();
                // Every day takes a header cell and a content cell, hence two table columns per
                // view column.
                AddCell(captionRow, "mwWVCaption", caption).ColumnSpan = 2 * Columns;
                table.Rows.Add(captionRow);
            }
            // Rows needed to hold seven days: 7 for one column and 4 for two.
            int rows = (7 + Columns - 1) / Columns;
            DateTime firstDate = FirstDate;
            for (int r = 0; r < rows; r++)
            {
                TableRow row = new TableRow();
                for (int c = 0; c < Columns; c++)
                {
                    // Days fill the columns top to bottom. With two columns, the left holds days 0
                    // to 3 and the right holds days 4 to 6, and the right's last row gets one
                    // blank cell spanning two.
                    int index = c * rows + r;
                    if (index >= 7)
                    {
                        AddCell(row, "mwWVDayHdr", null).ColumnSpan = 2;
                        continue;
                    }
                    DateTime date = firstDate.AddDays(index);
                    AddCell(row, "mwWVDayHdr", date.ToString("dddd d", CultureInfo.CurrentCulture));
                    TableCell cell = AddCell(row, "mwWVDay", null);
                    // Integer division gives 100 percent for one column and 50 for two.
                    cell.Width = Unit.Percentage(100 / Columns);
                    // Built by hand so that DayRender handlers get the same argument type as in
                    // the month view. Saturday and Sunday count as weekend, no day is ever
                    // selected, and other-month means the month differs from VisibleDate's.
                    CalendarDay day = new CalendarDay(date, date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday,
                        date == TodaysDate, false, date.Month != VisibleDate.Month, date.Day.ToString(CultureInfo.CurrentCulture));
                    if (DayRender != null)
                    {
                        // Without a subscriber the content cell stays empty.
                        DayRender(this, new DayScheduleRenderEventArgs(new DayRenderEventArgs(cell, day), ScheduleItem.Within(items, date, date.AddDays(1))));
                    }
                }
                table.Rows.Add(row);
            }
        }
    }

    /// <summary>The same week as ScheduleWeekView, in two columns.</summary>
    public class ScheduleWeek2ColumnView : ScheduleWeekView
    {
        protected override int Columns
        {
            get { return 2; }
        }
    }

    /// <summary>
    /// A month Calendar; each of its day cells is handed to DayRender with that day's items.
    /// </summary>
    public class ScheduleMonthView : DataBoundControl
    {
        private readonly Calendar calendar = new Calendar();
        /// <summary>
        /// Starts empty, so a render before any binding shows days with no items.
        /// </summary>
        private List<ScheduleItem> items = new List<ScheduleItem>();

        public event DayScheduleRenderEventHandler DayRender;

        public ScheduleMonthView()
        {
            calendar.Width = Unit.Percentage(100);
            // The Calendar raises DayRender while rendering, after binding, so the handler reads
            // whichever list the last PerformDataBinding stored.
            calendar.DayRender += delegate(object sender, DayRenderEventArgs e)
            {
                if (DayRender != null)
                {
                    DateTime date = e.Day.Date;
                    DayRender(this, new DayScheduleRenderEventArgs(e, ScheduleItem.Within(items, date, date.AddDays(1))));
                }
            };
        }

        public Calendar Calendar
        {
            get { return calendar; }
        }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        protected override void CreateChildControls()
        {
            Controls.Add(calendar);
        }

        protected override void PerformDataBinding(IEnumerable data)
        {
            items = ScheduleItem.Bind(data);
            // Adds the calendar on the first bind only; later binds just swap the list.
            EnsureChildControls();
        }
    }
}
