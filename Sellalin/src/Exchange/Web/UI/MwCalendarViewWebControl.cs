/*
 * Renders appointments in a month, week or day-based calendar layout. OnLoad picks the single
 * child view matching Mode, sets its visible and today dates in the viewer's time zone, subscribes
 * this class's render handlers and binds the view to BindToData's items. The handlers then build
 * raw HTML strings for each day cell, appointment block or navigation cell and add them as literal
 * controls. _isInteractive is read from an assembly attribute at the start of OnLoad and decides
 * whether links and chevrons carry onClkM and onClkD script calls. The image URL and description
 * properties supply the icons and tooltips those handlers insert.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Security;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.Win32;
using Sellalin.Shared.Utils;
using Sellalin.Web.UI;
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using TimeZoneInfo = Sellalin.Shared.Utils.TimeZoneInfo;

namespace Sellalin.Exchange.Web.UI
{
    /// <summary>
    /// OnLoad reads the inherited Mode, Tz, SelectedUtc, StartUtc, FirstDayOfWeek and TimeFormat
    /// values in one pass, so they need to hold the request's settings before the load phase.
    /// </summary>
    public class MwCalendarViewWebControl : MwCalendarViewBaseControl
    {
        /// <summary>
        /// Handed to the day view; only the Day, WorkWeek and Week cases of OnLoad copy it.
        /// </summary>
        private int _intervalMin;
        private string _weekdayDateFormat;
        /// <summary>
        /// URL and tooltip pairs for the icons. The previous and next descriptions are HTML-encoded
        /// where they are emitted, while the private, recurrence and attachment descriptions and
        /// every URL are written into attributes as given.
        /// </summary>
        private string _prevImgUrl;
        private string _prevImgDesc;
        private string _nextImgUrl;
        private string _nextImgDesc;
        private string _attachImgUrl;
        private string _attachImgDesc;
        private string _privateImgUrl;
        private string _privateImgDesc;
        private string _recurrImgUrl;
        private string _recurrImgDesc;
        private string _recurrExImgUrl;
        private string _recurrExImgDesc;
        /// <summary>
        /// False until SetIsInteractive runs at the start of OnLoad. Every renderer checks it
        /// before emitting script handlers; the week captions built in OnLoad are the one place
        /// that emit onClkD regardless.
        /// </summary>
        private bool _isInteractive = false;

        /// <summary>
        /// Reads the date from whichever view OnLoad selected. For the month view it uses the inner
        /// Calendar, because that is where OnLoad stores the date.
        /// </summary>
        public DateTime ActiveViewVisibleDate
        {
            get
            {
                if (_activeView != null)
                {
                    if (_activeView is ScheduleDayView)
                        return ((ScheduleDayView)_activeView).VisibleDate;
                    else if (_activeView is ScheduleMonthView)
                        return ((ScheduleMonthView)_activeView).Calendar.VisibleDate;
                    else if (_activeView is ScheduleWeekView)
                        return ((ScheduleWeekView)_activeView).VisibleDate;
                    else if (_activeView is ScheduleWeek2ColumnView)
                        return ((ScheduleWeek2ColumnView)_activeView).VisibleDate;
                }
                // Reached before OnLoad has chosen a view, or for a view of some other type; the
                // value equals DateTime.MinValue.
                return new DateTime(1, 1, 1);
            }
        }

        public string PrevImgUrl
        {
            get { return _prevImgUrl; }
            set { _prevImgUrl = value; }
        }

        public string PrevImgDesc
        {
            get { return _prevImgDesc; }
            set { _prevImgDesc = value; }
        }

        public string NextImgUrl
        {
            get { return _nextImgUrl; }
            set { _nextImgUrl = value; }
        }

        public string NextImgDesc
        {
            get { return _nextImgDesc; }
            set { _nextImgDesc = value; }
        }

        public string AttachImgUrl
        {
            get { return _attachImgUrl; }
            set { _attachImgUrl = value; }
        }

        public string AttachImgDesc
        {
            get { return _attachImgDesc; }
            set { _attachImgDesc = value; }
        }

        public string PrivateImgUrl
        {
            get { return _privateImgUrl; }
            set { _privateImgUrl = value; }
        }

        public string PrivateImgDesc
        {
            get { return _privateImgDesc; }
            set { _privateImgDesc = value; }
        }

        public string RecurrImgUrl
        {
            get { return _recurrImgUrl; }
            set { _recurrImgUrl = value; }
        }

        public string RecurrImgDesc
        {
            get { return _recurrImgDesc; }
            set { _recurrImgDesc = value; }
        }

        public string RecurrExImgUrl
        {
            get { return _recurrExImgUrl; }
            set { _recurrExImgUrl = value; }
        }

        public string RecurrExImgDesc
        {
            get { return _recurrExImgDesc; }
            set { _recurrExImgDesc = value; }
        }

        public int IntervalMin
        {
            get { return _intervalMin; }
            set { _intervalMin = value; }
        }

        public string WeekdayDateFormat
        {
            get { return _weekdayDateFormat; }
            set { _weekdayDateFormat = value; }
        }

        /// <summary>
        /// The one view OnLoad selected. It is typed as DataBoundControl so the steps after the
        /// switch can show and bind it whatever the mode.
        /// </summary>
        private System.Web.UI.WebControls.DataBoundControl _activeView = null;

        /// <summary>
        /// OnLoad configures only the view that matches Mode. ScheduleDayView alone serves the Day,
        /// WorkWeek and Week modes, which differ only in its Days setting.
        /// </summary>
        protected ScheduleWeekView ScheduleWeekView1;
        protected ScheduleWeek2ColumnView ScheduleWeekView2;
        protected ScheduleMonthView ScheduleMonthView1;
        protected ScheduleDayView ScheduleDayView;

        #region Event Handlers

        #region Overrides

        /// <summary>
        /// Sets interactivity first, because GetMonthCaptionHtml runs inside the Month case and
        /// reads _isInteractive. It then configures and binds exactly one view for the current
        /// Mode.
        /// </summary>
        protected override void
        OnLoad(EventArgs e)
        {
            // Always needed for View infrastructure
            base.OnLoad(e);

            // Interactivity?
            SetIsInteractive();

            // Midnight of the server's local date is converted to UTC and passed through
            // ConvertUtcToTimeZone with Tz, and the result becomes every view's TodaysDate. For
            // example, with the server at UTC+1, local 00:00 becomes 23:00 UTC on the previous day
            // before the zone conversion.
            DateTime today = DateTime.Now;
            DateTime todayMidnight = new DateTime(today.Year, today.Month, today.Day);
            DateTime convToday = TimeZoneInfo.ConvertUtcToTimeZone(todayMidnight.ToUniversalTime(), Tz);

            // Initialize the active view with variable ViewMode:Week (overridable to month with switching)
            switch (Mode)
            {
                #region Default + Month view

                // Default shares the Month branch, so both render the month grid.
                case ViewType.Default:
                case ViewType.Month:
                    // The cast copies the numeric value of the inherited FirstDayOfWeek into the
                    // WebControls enumeration, so the two enumerations must number their days
                    // alike.
                    ScheduleMonthView1.Calendar.FirstDayOfWeek = (System.Web.UI.WebControls.FirstDayOfWeek)FirstDayOfWeek.Value;
                    ScheduleMonthView1.Calendar.VisibleDate = TimeZoneInfo.ConvertUtcToTimeZone(SelectedUtc, Tz);
                    // VisibleDate is assigned first because the caption is computed from it.
                    ScheduleMonthView1.Calendar.Caption = GetMonthCaptionHtml(ScheduleMonthView1.Calendar.VisibleDate);
                    ScheduleMonthView1.Calendar.CaptionAlign = TableCaptionAlign.NotSet;
                    // Each day cell of the month grid is filled by month_DayRender.
                    ScheduleMonthView1.DayRender += new DayScheduleRenderEventHandler(month_DayRender);
                    ScheduleMonthView1.Calendar.TodaysDate = convToday;
                    _activeView = ScheduleMonthView1;
                    break;

                #endregion

                #region Week 2 Column view

                case ViewType.Week2Column:
                    // Both column week views start from SelectedUtc, while the day-based modes
                    // further down start from StartUtc.
                    ScheduleWeekView2.FirstDayOfWeek = (System.Web.UI.WebControls.FirstDayOfWeek)FirstDayOfWeek.Value;
                    ScheduleWeekView2.VisibleDate = TimeZoneInfo.ConvertUtcToTimeZone(SelectedUtc, Tz);
                    ScheduleWeekView2.TodaysDate = convToday;
                    // The nav anchors page by a week from the shown date. The range text is the
                    // shown week's first and last day.
                    ScheduleWeekView2.Caption = string.Format(CultureInfo.InvariantCulture,
                                                              "<a class=\"mwCVNav\" onclick=\"return onClkD({4:yyyy,M,d});\" href=\"{0}\">&lt;</a>&#160;&#160;&#160;{1} - {2}&#160;&#160;&#160;<a class=\"mwCVNav\" onclick=\"return onClkD({5:yyyy,M,d});\" href=\"{3}\">&gt;</a>",
                                                              "#", ScheduleWeekView2.FirstDate.ToString(DateTimeFormatInfo.CurrentInfo.MonthDayPattern),
                                                              ScheduleWeekView2.FirstDate.AddDays(6).ToString(DateTimeFormatInfo.CurrentInfo.MonthDayPattern), "#",
                                                              ScheduleWeekView2.VisibleDate.AddDays(-7), ScheduleWeekView2.VisibleDate.AddDays(7));

                    // week_DayRender fills each day cell, for this view and the one-column view
                    // alike.
                    ScheduleWeekView2.DayRender += new DayScheduleRenderEventHandler(week_DayRender);
                    _activeView = ScheduleWeekView2;
                    break;

                #endregion

                #region Week view

                case ViewType.Week1Column:
                    ScheduleWeekView1.FirstDayOfWeek = (System.Web.UI.WebControls.FirstDayOfWeek)FirstDayOfWeek.Value;
                    ScheduleWeekView1.VisibleDate = TimeZoneInfo.ConvertUtcToTimeZone(SelectedUtc, Tz);
                    ScheduleWeekView1.TodaysDate = convToday;
                    // Same caption format as the two-column view. The invariant {4:yyyy,M,d} and
                    // {5:yyyy,M,d} formats write unpadded year,month,day, so the value drops
                    // straight into onClkD's arguments. These chevrons are written whether or not
                    // the control is interactive.
                    ScheduleWeekView1.Caption = string.Format(CultureInfo.InvariantCulture,
                                                              "<a class=\"mwCVNav\" onclick=\"return onClkD({4:yyyy,M,d});\" href=\"{0}\">&lt;</a>&#160;&#160;&#160;{1} - {2}&#160;&#160;&#160;<a class=\"mwCVNav\" onclick=\"return onClkD({5:yyyy,M,d});\" href=\"{3}\">&gt;</a>",
                                                              "#", ScheduleWeekView1.FirstDate.ToString(DateTimeFormatInfo.CurrentInfo.MonthDayPattern),
                                                              ScheduleWeekView1.FirstDate.AddDays(6).ToString(DateTimeFormatInfo.CurrentInfo.MonthDayPattern),
                                                              "#", ScheduleWeekView1.VisibleDate.AddDays(-7), ScheduleWeekView1.VisibleDate.AddDays(7));

                    ScheduleWeekView1.DayRender += new DayScheduleRenderEventHandler(week_DayRender);
                    _activeView = ScheduleWeekView1;
                    break;

                #endregion

                #region Day view

                case ViewType.Day:
                    // Day mode does not assign Days, so the view keeps whatever Days value it
                    // already has.
                    ScheduleDayView.ScheduleItemRender += new ScheduleItemRenderEventHandler(day_ItemRender);
                    ScheduleDayView.NavigationRender += new NavigationRenderEventHandler(day_NavigationRender);
                    ScheduleDayView.VisibleDate = TimeZoneInfo.ConvertUtcToTimeZone(StartUtc, Tz);
                    ScheduleDayView.TodaysDate = convToday;
                    ScheduleDayView.IntervalMin = IntervalMin;
                    ScheduleDayView.TimeFormat = TimeFormat;
                    _activeView = ScheduleDayView;
                    break;

                #endregion

                #region Work week view

                case ViewType.WorkWeek:
                    // Five days here makes day_NavigationRender step seven days, so a work week
                    // moves to the same weekday of the following week.
                    ScheduleDayView.Days = 5;
                    ScheduleDayView.VisibleDate = TimeZoneInfo.ConvertUtcToTimeZone(StartUtc, Tz);
                    ScheduleDayView.TodaysDate = convToday;
                    ScheduleDayView.IntervalMin = IntervalMin;
                    ScheduleDayView.TimeFormat = TimeFormat;
                    ScheduleDayView.ScheduleItemRender += new ScheduleItemRenderEventHandler(day_ItemRender);
                    ScheduleDayView.NavigationRender += new NavigationRenderEventHandler(day_NavigationRender);
                    _activeView = ScheduleDayView;
                    break;

                #endregion

                #region Week(7 day) view

                case ViewType.Week:
                    // Same as the work-week setup except for seven visible days.
                    ScheduleDayView.Days = 7;
                    ScheduleDayView.VisibleDate = TimeZoneInfo.ConvertUtcToTimeZone(StartUtc, Tz);
                    ScheduleDayView.TodaysDate = convToday;
                    ScheduleDayView.IntervalMin = IntervalMin;
                    ScheduleDayView.TimeFormat = TimeFormat;
                    ScheduleDayView.ScheduleItemRender += new ScheduleItemRenderEventHandler(day_ItemRender);
                    ScheduleDayView.NavigationRender += new NavigationRenderEventHandler(day_NavigationRender);
                    _activeView = ScheduleDayView;
                    break;

                #endregion

                default:
                    // Any other Mode throws here, so _activeView is never null in the shared steps
                    // that follow.
                    throw new ArgumentException();
            }
            _activeView.Visible = true;
            // BindToData(false) supplies the items; the handlers subscribed in the chosen case
            // turn them into HTML.
            _activeView.DataSource = this.BindToData(false);
            _activeView.DataBind();

        }

        /// <summary>
        /// Reads the assembly-level InteractiveCalendarViewAttribute. When it is absent,
        /// _isInteractive stays false and no onclick handlers or navigation links are emitted.
        /// </summary>
        private void SetIsInteractive()
        {
            // GetExecutingAssembly is the assembly containing this code, so a subclass compiled
            // elsewhere still follows this assembly's attribute. Inherited attributes are not
            // searched.
            object[] attrs =
           System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(InteractiveCalendarViewAttribute),false);

            if (attrs != null)
            {
                foreach (Attribute attr in attrs)
                {
                    if (attr is InteractiveCalendarViewAttribute)
                    {
                        // Stops at the first match; AllowMultiple=false limits the attribute to
                        // one anyway, and the parameterless constructor leaves Value false.
                        this._isInteractive = ((InteractiveCalendarViewAttribute)attr).Value;
                        break;
                    }
                }
            }

        }

        #endregion

        #endregion

        #region Cell Renderers

        /// <summary>
        /// Builds the month view's caption HTML: an optional previous chevron, the month title in
        /// the current culture's year-month pattern, and an optional next chevron. Without
        /// interactivity only the title span is returned.
        /// </summary>
        private string GetMonthCaptionHtml(DateTime day)
        {
            StringBuilder sb = new StringBuilder();

            // AddMonths clamps to the last valid day, so the 31st stepped into a 30-day month
            // lands on the 30th.
            DateTime prevMonthDay = day.AddMonths(-1);
            DateTime nextMonthDay = day.AddMonths(1);

            string navigationLink;

            // Prev Chevron
            navigationLink = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}",
                                           prevMonthDay.Year, prevMonthDay.Month, prevMonthDay.Day);
            // navigationLink holds year, month and day joined with commas in invariant digits, and
            // these become onClkD's three arguments. The tooltip is HTML-encoded; the image URL is
            // inserted as given.
            if (this._isInteractive)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture,
                                "<a onclick=\"return onClkD({0});\" title=\"{1}\" href=\"{2}\"><img alt=\"{1}\" src=\"{3}\"/></a>",
                                navigationLink, Server.HtmlEncode(PrevImgDesc), "#", PrevImgUrl);
            }

            // Month-header
            sb.AppendFormat(CultureInfo.InvariantCulture,
                            "<span>{0}</span>",
                            day.ToString(DateTimeFormatInfo.CurrentInfo.YearMonthPattern));

            // Next chevron
            navigationLink = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}",
                                           nextMonthDay.Year, nextMonthDay.Month, nextMonthDay.Day);

            // The next chevron is appended after the title, so the title sits between the two
            // links.
            if (this._isInteractive)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture,
                            "<a onclick=\"return onClkD({0});\" title=\"{1}\" href=\"{2}\"><img alt=\"{1}\" src=\"{3}\"/></a>",
                            navigationLink, Server.HtmlEncode(NextImgDesc), "#", NextImgUrl);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Fills one day cell of a week view with a full-width table holding one row per
        /// appointment. Each row is a link whose tooltip and text show the start-end time and the
        /// name.
        /// </summary>
        private void week_DayRender(object sender, DayScheduleRenderEventArgs e)
        {
            // This trace runs before the try, so a failure while formatting it bypasses the error
            // log below.
            LogUtil.Log(Sellalin.Logging.LoggingLevel.TRACE, "MwCalendarViewWebControl", string.Format("week_DayRender started for day: {0}", e.DayEventArgs.Day.ToString()));
            try
            {
                CalendarDay day = e.DayEventArgs.Day;
                TableCell cell = e.DayEventArgs.Cell;
                ScheduleItem[] schedItems = e.ScheduleItems;

                StringBuilder sb = new StringBuilder();
                sb.Append("<div class=\"mwWVCell\">");

                // Without items only the empty mwWVCell wrapper is written, so every cell still
                // gets the same div.
                if (schedItems != null && schedItems.Length > 0)
                {
                    int i = 0;
                    sb.Append("<table class=\"mwWVEvt\" rules=\"all\" cellpadding=\"0\" cellspacing=\"0\" border=\"1\" width=\"100%\">");

                    foreach (ScheduleItem item in e.ScheduleItems)
                    {
                        // A null or empty subject falls back to UntitledAppointment before
                        // encoding or truncation.
                        string name = String.IsNullOrEmpty(item.Name) ? UntitledAppointment : item.Name;

                        sb.AppendFormat("<tr>",
                            day.IsOtherMonth ? "mwWVEvtOth" : "mwWVEvt",
                            i++ > 0 ? "" : day.IsOtherMonth ? "mwWVEvtOthBrd" : "mwWVEvtBrd");

                        // Server.HtmlEncode("{5}") encodes only the literal placeholder. The
                        // subject in argument 5 is already encoded and is cut to 27 characters
                        // plus "...", e.g. a 40-character name shows 27 chars and "...". An item
                        // without a subject shows UntitledAppointment, as in the day view.
                        sb.AppendFormat("<td class=\"mwWVEvtTdBd\" width=\"100%\"/>"
                                    + "<a href=\"{0}\""
                                    + " title=\"{2}-{3} {4}\""
                                    + " {1}"
                                    + " id=\"lnkOpnAppt\">"
                                    + "{2}-{3} "
                                    + Server.HtmlEncode("{5}")
                                    + "</a></td>",
                            "#",
                            this._isInteractive ?
                                string.Format(CultureInfo.CurrentCulture,"onclick=\"return onClkM('{0}')\"", HttpUtility.UrlEncode(item.Id))
                                    : string.Empty,

                            item.Start.ToString(TimeFormat),
                            item.End.ToString(TimeFormat),
                            Server.HtmlEncode(name),
                            Server.HtmlEncode(name.Length > 27 ? name.Substring(0, 27) + "..." : name)
                            );
                        sb.Append("</tr>");
                    }

                    sb.Append("</table>");
                }
                sb.Append("</div>");

                // A LiteralControl writes its text out unchanged, so all escaping has to happen
                // while the string is built.
                cell.Controls.Add(new LiteralControl(sb.ToString()));
            }
            catch (Exception exc)
            {
                // Logged and rethrown, so the page still sees the failure.
                LogUtil.Log(Sellalin.Logging.LoggingLevel.ERROR, exc);
                throw;
            }
            // Skipped when the catch rethrows, so an ended trace marks a completed render only.
            LogUtil.Log(Sellalin.Logging.LoggingLevel.TRACE, "MwCalendarViewWebControl", "week_DayRender ended");
        }

        /// <summary>
        /// Same layout as week_DayRender with month styles, but the visible text shows only the
        /// start time. All-day items get an empty start and end, so their tooltip reads "- "
        /// followed by the name and their text shows just the name.
        /// </summary>
        private void month_DayRender(object sender, DayScheduleRenderEventArgs e)
        {
            LogUtil.Log(Sellalin.Logging.LoggingLevel.TRACE, "MwCalendarViewWebControl", string.Format("month_DayRender started for day: {0}", e.DayEventArgs.Day.ToString()));
            try
            {
                CalendarDay day = e.DayEventArgs.Day;
                TableCell cell = e.DayEventArgs.Cell;
                ScheduleItem[] schedItems = e.ScheduleItems;

                StringBuilder sb = new StringBuilder();
                sb.Append("<div class=\"mwCVCell\">");

                // Days without items still receive the empty mwCVCell div.
                if (schedItems != null && schedItems.Length > 0)
                {
                    int i = 0;
                    sb.Append("<table class=\"mwMVEvt\" rules=\"all\" cellpadding=\"0\" cellspacing=\"0\" border=\"1\">");

                    foreach (ScheduleItem item in e.ScheduleItems)
                    {
                        // Falls back to UntitledAppointment for a missing subject; the
                        // 27-character cut then applies as in the week cell.
                        string name = String.IsNullOrEmpty(item.Name) ? UntitledAppointment : item.Name;

                        sb.AppendFormat("<tr>",
                               day.IsOtherMonth ? "mwMVEvtOth" : "mwMVEvt",
                               i++ > 0 ? "" : day.IsOtherMonth ? "mwMVEvtOthBrd" : "mwMVEvtBrd");

                        sb.AppendFormat("<td class=\"mwMVEvtTdBd\" width=\"100%\">"
                                            + "<a href=\"{0}\""         // #
                                            + " title=\"{2}-{3} {4}\""  // start-end, item.Subject
                                            + " {1}"                    // onclick="return onClkM('...')"
                                            + " id=\"lnkOpnAppt\">"
                                            + "<div class=\"mwMVEvtTxt\">"
                                            + "{2} "                    // Start.HM
                                            + Server.HtmlEncode("{5}")   // item.Subject
                                            + "</div>"
                                            + "</a></td>",
                               "#",
                               this._isInteractive ?
                                   string.Format(CultureInfo.CurrentCulture, "onclick=\"return onClkM('{0}')\"", HttpUtility.UrlEncode(item.Id))
                                       : string.Empty,
                               !item.AllDay ? item.Start.ToString(TimeFormat) : "",
                               !item.AllDay ? item.End.ToString(TimeFormat) : "",
                               Server.HtmlEncode(name),
                               Server.HtmlEncode(name.Length > 27 ? name.Substring(0, 27) + "..." : name)
                               );
                        sb.Append("</tr>");
                    }

                    sb.Append("</table>");
                }
                sb.Append("</div>");

                // Added to the cell as literal markup, and nothing is encoded after this point.
                cell.Controls.Add(new LiteralControl(sb.ToString()));
            }
            catch (Exception exc)
            {
                // Rethrown after logging, as in the other render handlers.
                LogUtil.Log(Sellalin.Logging.LoggingLevel.ERROR, exc);
                throw;
            }
            LogUtil.Log(Sellalin.Logging.LoggingLevel.TRACE, "MwCalendarViewWebControl", "month_DayRender ended");
        }

        /// <summary>
        /// Renders one appointment block for the day-based views: a div sized from the cell height,
        /// a table with a status band cell, the linked name, italic comment and organizer, and the
        /// flag icons. Single-day items outside offset cells have their icons moved into a separate
        /// 12px div after the block.
        /// </summary>
        private void day_ItemRender(object sender, ScheduleItemRenderEventArgs e)
        {
            LogUtil.Log(Sellalin.Logging.LoggingLevel.TRACE, "MwCalendarViewWebControl", string.Format("day_ItemRender started for day: {0}", e.Item.ToString()));
            try
            {
                TableCell cell = e.Cell;
                ScheduleItem item = e.Item;
                bool isOffsetCell = e.IsOffsetCell;

                StringBuilder sb = new StringBuilder();

                // These lines unbox PropBag entries directly. An absent or non-bool entry makes
                // the cast throw, and the catch logs and rethrows.
                bool isPrivate = (bool)item.PropBag["IsPrivate"];
                bool hasAttachments = (bool)item.PropBag["HasAttachments"];
                bool isRecur = (bool)item.PropBag["IsRecurring"];
                string recurrType = (string)item.PropBag["RecurrenceType"];
                // Any one of the three flags is enough to reserve an icon area.
                bool showFlags = isPrivate || hasAttachments || isRecur;

                // content height is -2 to offset the cell border size
                double h = cell.Height.Value - 2;
                // Example: a 60px cell gives h = 58, and 46 when this branch moves the icons into
                // their own 12px div below.
                if (showFlags && !item.IsMultiDay() && !isOffsetCell)
                {
                    // content height adjust to accomodate icons for one day appts
                    h -= 12;
                }

                // start div containing all information for this event
                if (UnitType.Pixel == cell.Height.Type)
                {
                    // The height goes into the style only when the cell is sized in pixels; for
                    // other units the div is written without a height.
                    sb.Append(String.Format(CultureInfo.CurrentCulture,
                                        "<div class=\"mwDVCell\" style=\"height:{0}px;\">",
                                        h));
                }
                else
                {
                    sb.Append(String.Format(CultureInfo.CurrentCulture,
                                        "<div class=\"mwDVCell\">"));
                }

                // start event layout including status bar display
                sb.Append(String.Format("<table class=\"{0}\" cellpadding=\"0\" cellspacing=\"0\">",
                                    item.IsMultiDay() ? "mwDVEvtAd" : "mwDVEvt"));

                // MW_CHANGED solid band only on busy appointments
                string status = "mwDVEvtBusy";
                // Matching ignores case. An unmatched or null status keeps the busy class, because
                // String.Compare ranks null below any string rather than throwing.
                if (String.Compare(item.Status, "Busy", true) == 0)
                {
                    status = "mwDVEvtBusy";
                }
                else if (String.Compare(item.Status, "Free", true) == 0)
                {
                    status = "mwDVEvtFree";
                }
                else if (String.Compare(item.Status, "Oof", true) == 0)
                {
                    status = "mwDVEvtOof";
                }
                else if (String.Compare(item.Status, "Tentative", true) == 0)
                {
                    status = "mwDVEvtTnt";
                }
                sb.Append("<tr>");

                // Busy items get no band cell; every other status adds a cell three rows tall
                // carrying the status class.
                if ("mwDVEvtBusy" != status)
                {
                    sb.Append(String.Format(CultureInfo.InvariantCulture, "<td rowspan=\"3\" class=\"{0}\">&nbsp;</td>", status));
                }

                // A 1px spacer row opens the table, and its colspan of two covers the link and
                // flag cells.
                sb.Append("<td colspan=\"2\" style=\"height:1px;\"></td></tr>");

                // organizer
                string organizer = string.Empty;
                // IsMeeting is unboxed like the other flags, and only meetings look up Organizer.
                if ((bool)item.PropBag["IsMeeting"])
                {
                    organizer = (string)item.PropBag["Organizer"] ?? "";
                    // A non-empty organizer is shown as "; " plus the name after the comment; a
                    // null or empty one adds nothing.
                    organizer = (!String.IsNullOrEmpty(organizer)) ? "; " + organizer : "";
                }
                sb.Append("<tr>");
                // {7} repeats the start-end range in front of the name only in offset cells. The
                // name, comment and organizer are HTML-encoded.
                sb.Append(String.Format("<td><a href=\"{0}\""
                            + " title=\"{2}-{3} {4}\""
                            + " {1}"
                            + " id=\"lnkOpnAppt\">"
                            + "{7}<b>{4}</b> <i>{5}</i>{6}</a></td>",
                           "#",
                           this._isInteractive ?
                                string.Format(CultureInfo.CurrentCulture, "onclick=\"return onClkM('{0}')\"", HttpUtility.UrlEncode(item.Id))
                                    : string.Empty,

                           item.Start.ToString(TimeFormat),
                           item.End.ToString(TimeFormat),
                           Server.HtmlEncode(String.IsNullOrEmpty(item.Name) ? UntitledAppointment : item.Name),
                           Server.HtmlEncode(item.Comment),
                           Server.HtmlEncode(organizer),
                           !isOffsetCell ? "" : string.Format("{0}-{1} ", item.Start.ToString(TimeFormat), item.End.ToString(TimeFormat))
                           ));

                // flags
                if (showFlags && (item.IsMultiDay() || isOffsetCell))
                {
                    // Multi-day items and offset cells keep their icons inline in a right-aligned
                    // cell; other items get the narrow empty cell instead.
                    sb.Append("<td style=\"text-align:right;\">");

                    if (isPrivate)
                    {
                        sb.AppendFormat("<img alt=\"{0}\" src=\"{1}\"/>", PrivateImgDesc, PrivateImgUrl);
                    }
                    if (isRecur)
                    {
                        // Any recurrence type other than Exception, compared ignoring case and
                        // including null, takes the plain recurrence icon.
                        if (String.Compare(recurrType, "Exception", true) != 0)
                        {
                            sb.AppendFormat("<img alt=\"{0}\" src=\"{1}\"/>", RecurrImgDesc, RecurrImgUrl);
                        }
                        else
                        {
                            sb.AppendFormat("<img alt=\"{0}\" src=\"{1}\"/>", RecurrExImgDesc, RecurrExImgUrl);
                        }
                    }
                    if (hasAttachments)
                    {
                        sb.AppendFormat("<img alt=\"{0}\" src=\"{1}\"/>", AttachImgDesc, AttachImgUrl);
                    }
                }
                else
                {
                    // Placeholder cell so the row keeps two columns when no icons are shown
                    // inline.
                    sb.Append("<td style=\"width:1px\">");
                }
                sb.Append("</td></tr>");

                // stop event layout + border
                sb.Append("<tr><td colspan=\"2\" style=\"height:1px\">");
                sb.Append("</td></tr>");

                sb.Append("</table/>");

                // stop div containing all information for this event
                sb.Append("</div>");

                // Same test that took 12 from h, so this 12px div fills exactly the height the
                // main div gave up.
                if (showFlags && !item.IsMultiDay() && !isOffsetCell)
                {
                    // MW_CHANGED - event flags for one day appts in a div other than their own
                    sb.Append(String.Format("<div class=\"mwDVCell\" style=\"height:12px;\">"));

                    // Icons appear in a fixed order: private, recurrence, attachment.
                    if (isPrivate)
                    {
                        sb.AppendFormat("<img alt=\"{0}\" src=\"{1}\"/>", PrivateImgDesc, PrivateImgUrl);
                    }
                    if (isRecur)
                    {
                        if (String.Compare(recurrType, "Exception", true) != 0)
                        {
                            sb.AppendFormat("<img alt=\"{0}\" src=\"{1}\"/>", RecurrImgDesc, RecurrImgUrl);
                        }
                        else
                        {
                            sb.AppendFormat("<img alt=\"{0}\" src=\"{1}\"/>", RecurrExImgDesc, RecurrExImgUrl);
                        }
                    }
                    if (hasAttachments)
                    {
                        sb.AppendFormat("<img alt=\"{0}\" src=\"{1}\"/>", AttachImgDesc, AttachImgUrl);
                    }
                    sb.Append("</div>");
                }

                // The main block and any icon div go into the cell as a single literal.
                cell.Controls.Add(new LiteralControl(sb.ToString()));
            }
            catch (Exception exc)
            {
                LogUtil.Log(Sellalin.Logging.LoggingLevel.ERROR, exc);
                throw;
            }
            LogUtil.Log(Sellalin.Logging.LoggingLevel.TRACE, "MwCalendarViewWebControl", "day_ItemRender ended");
        }

        /// <summary>
        /// Writes the previous and next chevrons for a navigation cell when interactive; otherwise
        /// the cell is left untouched. The step is the day view's Days count, a month for a month
        /// view, or a week for any other sender.
        /// </summary>
        private void day_NavigationRender(object sender, NavigationRenderEventArgs e)
        {
            LogUtil.Log(Sellalin.Logging.LoggingLevel.TRACE, "MwCalendarViewWebControl", string.Format("day_NavigationRender started for day: {0}", e.Day.ToString()));
            try
            {
                TableCell cell = e.Cell;
                DateTime day = e.Day;

                StringBuilder sb = new StringBuilder();
                // as yields null for other senders, which then fall through to the month and week
                // branches.
                ScheduleDayView dayView = sender as ScheduleDayView;
                int numDays;
                DateTime prev, next;
                if (null != dayView)
                {
                    numDays = dayView.Days;
                    // Widening five to seven makes work-week paging land on the same weekday: Days
                    // 1 steps one day, 7 steps seven, and 5 also steps seven.
                    if (5 == numDays)
                    {
                        numDays = 7;
                    } // work week
                    prev = day.AddDays((-1 * numDays));
                    next = day.AddDays(numDays);

                }
                else if (sender is ScheduleMonthView)   // adjust by month
                {
                    // AddMonths keeps the day number where it can and clamps it otherwise.
                    prev = day.AddMonths(-1);
                    next = day.AddMonths(1);
                }
                else    // adjust by week
                {
                    prev = day.AddDays(-7);
                    next = day.AddDays(7);
                }

                string navigationLink;
                // prev and next are computed in every case but are only used when interactive.
                if (this._isInteractive)
                {
                    // prev nav
                    navigationLink =
                        string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", prev.Year, prev.Month, prev.Day);

                    sb.AppendFormat(CultureInfo.InvariantCulture,
                                    "<a onclick=\"return onClkD({0});\""
                                    + " title=\"{1}\""
                                    + " href=\"{2}\">"
                                    + "<img alt=\"{1}\""
                                    + " src=\"{3}\"/>"
                                    + "</a>",
                                    navigationLink,
                                    Server.HtmlEncode(PrevImgDesc),
                                    "#",
                                    PrevImgUrl);

                    // next nav
                    navigationLink = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", next.Year, next.Month, next.Day);
                    // Built like the previous link: comma-joined year, month and day as onClkD's
                    // arguments, the tooltip encoded and the URL as given.
                    sb.AppendFormat(CultureInfo.InvariantCulture,
                                    "<a onclick=\"return onClkD({0});\""
                                    + " title=\"{1}\""
                                    + " href=\"{2}\">"
                                    + "<img alt=\"{1}\""
                                    + " src=\"{3}\"/>"
                                    + "</a>",
                                    navigationLink,
                                    Server.HtmlEncode(NextImgDesc),
                                    "#",
                                    NextImgUrl);

                    // Added only inside the interactive branch, so a non-interactive view gets no
                    // navigation markup at all.
                    cell.Controls.Add(new LiteralControl(sb.ToString()));
                }
            }
            catch (Exception exc)
            {
                // Logged and rethrown like the other handlers.
                LogUtil.Log(Sellalin.Logging.LoggingLevel.ERROR, exc);
                throw;
            }
            LogUtil.Log(Sellalin.Logging.LoggingLevel.TRACE, "MwCalendarViewWebControl", "day_NavigationRender ended");
        }
        #endregion
    }
}
