/*
 * Renders a calendar's appointments for printing in one of two grouped repeaters, list or detail.
 * On load it fetches appointments through the base control's BindToData and splits each into
 * per-day portions across the local-time range given by StartUtc and EndUtc. It sorts the portions
 * and binds them to the repeater that matches GridStyle, with a day-level comparer. LoadMonthMode
 * widens that range to a whole local month. The remaining public methods turn single bound values
 * into HTML-encoded strings.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Sellalin.Exchange.Web.UI;
using Sellalin.Shared.Utils;
using Microsoft.Exchange.Data.Directory;
using Microsoft.Exchange.Data.Directory.Recipient;
using Microsoft.Exchange.Clients.Owa.Core;
using Sellalin.Exchange.Web.UI.GlobalRes;
using Sellalin.Web.UI;

namespace Sellalin.Exchange.Web.UI.Print
{
    public class MwCalendarPrintGridControl : MwCalendarViewBaseControl
    {
        protected GroupByRepeater ScheduleListView;
        protected GroupByRepeater ScheduleDetailView;

        public enum GridStyleType
        {
            List,
            Detail
        }
        /// <summary>
        /// Defaults to List when never set, because List is the enum's zero value.
        /// </summary>
        GridStyleType gridStyle;
        public GridStyleType GridStyle
        {
            get
            {
                return gridStyle;
            }
            set
            {
                gridStyle = value;
            }
        }

        /// <summary>
        /// Orders daily portions by the calendar date of StartPortion only, with the time of day
        /// cut off, so two portions starting on the same local day compare as equal.
        /// </summary>
        private class DayComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                {
                    return -1;
                }
                AppointmentDailyPortion a = x as AppointmentDailyPortion;
                AppointmentDailyPortion b = y as AppointmentDailyPortion;
                System.DateTime aStart = a.StartPortion;
                System.DateTime bStart = b.StartPortion;
                System.DateTime aDate = new System.DateTime(aStart.Year, aStart.Month, aStart.Day);
                System.DateTime bDate = new System.DateTime(bStart.Year, bStart.Month, bStart.Day);
                return aDate.CompareTo(bDate);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            List<AppointmentDailyPortion> portions = new List<AppointmentDailyPortion>();
            // The flag passed is true only for the Detail style.
            List<Appointment> apptList = BindToData(GridStyleType.Detail == GridStyle);

            // The UTC range is brought into the time zone in Tz and then cut to midnight, so
            // Portion receives whole local days.
            System.DateTime startTime = Sellalin.Shared.Utils.TimeZoneInfo.ConvertUtcToTimeZone(this.StartUtc, this.Tz);
            System.DateTime endTime = Sellalin.Shared.Utils.TimeZoneInfo.ConvertUtcToTimeZone(this.EndUtc, this.Tz);

            foreach (Appointment appt in apptList)
            {
                portions.AddRange(appt.Portion(new System.DateTime(startTime.Year, startTime.Month, startTime.Day),
                    new System.DateTime(endTime.Year, endTime.Month, endTime.Day)));
            }

            // Portions are sorted once here, before either repeater receives them.
            portions.Sort(new AppointmentDailyPortionComparer());

            if (GridStyleType.List == GridStyle)
            {
                ScheduleListView.Visible = true;
                // Only the repeater for the current style is made visible and bound; the other is
                // not touched here.
                ScheduleListView.Comparer = new DayComparer();
                ScheduleListView.DataSource = portions;
                ScheduleListView.DataBind();
            }
            else
            {
                ScheduleDetailView.Visible = true;
                ScheduleDetailView.Comparer = new DayComparer();
                ScheduleDetailView.DataSource = portions;
                ScheduleDetailView.DataBind();
            }
        }

        /// <summary>
        /// Any day of the selected month gives local midnight on the 1st through local midnight on
        /// the 1st of the next month, each converted to UTC; AddMonths(1) carries December into
        /// January of the next year.
        /// </summary>
        protected override void LoadMonthMode()
        {
            this.StartUtc = Sellalin.Shared.Utils.TimeZoneInfo.ConvertTimeZoneToUtc(new System.DateTime(this.SelectedLocalDate.Year, this.SelectedLocalDate.Month, 1), this.Tz);
            this.EndUtc = Sellalin.Shared.Utils.TimeZoneInfo.ConvertTimeZoneToUtc(new System.DateTime(this.SelectedLocalDate.Year, this.SelectedLocalDate.Month, 1).AddMonths(1), this.Tz);
        }

        /// <summary>
        /// Returns the encoded label, a colon and the encoded value only when the value is a
        /// non-empty string; null, other types and empty strings give an empty string.
        /// </summary>
        public string DisplayWithLabel(string label, Object value)
        {
            string s = value as string;
            if (!string.IsNullOrEmpty(s))
            {
                return "<span class=\"mwAPropLbl\">" + HttpUtility.HtmlEncode(label) + ":</span>" + HttpUtility.HtmlEncode(s);
            }
            return String.Empty;
        }

        /// <summary>
        /// Uses the current culture's long date pattern and prefixes "dddd, " when that pattern has
        /// no standalone full weekday token, so the weekday name is always printed; null gives an
        /// empty string.
        /// </summary>
        public string DisplayDateWithFullDayName(Object value)
        {
            if (value == null)
            {
                return String.Empty;
            }
            System.DateTime d = (System.DateTime)value;
            bool foundDayFormat = false;
            string longFormat = System.Globalization.DateTimeFormatInfo.CurrentInfo.LongDatePattern;
            int start = 0;
            // Each pass finds the next "dddd"; a hit counts only when both of its edges are the
            // pattern's start or end, whitespace or punctuation, otherwise the search resumes four
            // characters later. "dddd, MMMM d, yyyy" matches at 0 because a comma follows, while
            // "MMMM d, yyyy" has no hit and the loop ends with start at -1.
            while (start != -1 && start < longFormat.Length)
            {
                start = longFormat.IndexOf("dddd", start);
                if (start != -1)
                {
                    if (start > 0 &&
                        !Char.IsWhiteSpace(longFormat[start - 1]) && !Char.IsPunctuation(longFormat[start - 1]))
                    {
                        start += "dddd".Length;
                    }
                    else if (longFormat.Length > (start + "dddd".Length) &&
                        !Char.IsWhiteSpace(longFormat[start + "dddd".Length]) &&
                        !Char.IsPunctuation(longFormat[start + "dddd".Length]))
                    {
                        start += "dddd".Length;
                    }
                    else
                    {
                        foundDayFormat = true;
                        break;
                    }
                }
            }
            // With no match, "MMMM d, yyyy" becomes "dddd, MMMM d, yyyy".
            if (!foundDayFormat)
            {
                longFormat = "dddd, " + longFormat;
            }
            return HttpUtility.HtmlEncode(d.ToString(longFormat));
        }

        public string FormatNewLine(Object value)
        {
            string s = value as string;
            if (String.IsNullOrEmpty(s))
            {
                return String.Empty;
            }
            // Encoding runs before the tags are inserted so each <br/> stays markup; "\r\n" is
            // replaced first so a Windows line break gives one <br/>, not two, and "a\r\nb" yields
            // "a<br/>b".
            return HttpUtility.HtmlEncode(s).Replace("\r\n", "<br/>").Replace("\r", "<br/>").Replace("\n", "<br/>");
        }
    }
}
