/*
 * Turns bound Appointment objects into read-only ScheduleItem snapshots sorted by start and
 * answers which of them overlap a given period. It also defines the event arguments and delegates
 * that the schedule views raise while rendering. Bind is the single entry point from data binding;
 * the views then call Within on its sorted list for each day or period and pass the results, or
 * single items, to their handlers through these argument types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Sellalin.Exchange.Web.UI;

namespace Sellalin.Web.UI
{
    /// <summary>
    /// One bound Appointment as the schedule views show it: Subject is the Name, Location the
    /// Comment, and the flags that the renderers read are in the PropBag.
    /// </summary>
    public class ScheduleItem
    {
        private readonly string id;
        private readonly string name;
        private readonly string comment;
        private readonly DateTime start;
        private readonly DateTime end;
        private readonly bool allDay;
        private readonly string status;
        /// <summary>
        /// Filled once in the constructor, but PropBag returns this same Hashtable, so entries can
        /// still be added or changed through it later.
        /// </summary>
        private readonly Hashtable propBag = new Hashtable();

        public ScheduleItem(Appointment appointment)
        {
            id = appointment.Id;
            name = appointment.Subject;
            comment = appointment.Location;
            start = appointment.Start;
            end = appointment.End;
            allDay = appointment.Isallday;
            status = appointment.Status;
            propBag["IsPrivate"] = appointment.Isprivate;
            propBag["HasAttachments"] = appointment.HasAttachments;
            propBag["IsRecurring"] = appointment.IsRecurring;
            propBag["RecurrenceType"] = appointment.RecurrenceType;
            propBag["IsMeeting"] = appointment.IsMeeting;
            propBag["Organizer"] = appointment.Organizer;
        }

        public string Id { get { return id; } }
        public string Name { get { return name; } }
        public string Comment { get { return comment; } }
        public DateTime Start { get { return start; } }
        public DateTime End { get { return end; } }
        public bool AllDay { get { return allDay; } }
        public string Status { get { return status; } }
        public Hashtable PropBag { get { return propBag; } }

        /// <summary>
        /// An all-day item, or one that lasts a day or more, has no place among the time slots.
        /// </summary>
        public bool IsMultiDay()
        {
            // Example: 10:00 to 10:00 the next day is exactly one day and counts as multi-day,
            // while 10:00 to 09:59 the next day does not unless AllDay is set.
            return allDay || (end - start).TotalDays >= 1;
        }

        public override string ToString()
        {
            return String.Format("ScheduleItem: id: {0}, start: {1}, end: {2}", id, start, end);
        }

        internal static List<ScheduleItem> Bind(IEnumerable data)
        {
            List<ScheduleItem> items = new List<ScheduleItem>();
            // A null data source yields an empty list.
            if (data != null)
            {
                // Every element must be an Appointment, or the foreach cast throws
                // InvalidCastException.
                foreach (Appointment appointment in data)
                {
                    items.Add(new ScheduleItem(appointment));
                }
            }
            // List.Sort is not stable, so items with equal starts may come out in any order.
            // Within keeps this start order, and the day view's lane assignment depends on it.
            items.Sort(delegate(ScheduleItem x, ScheduleItem y) { return x.start.CompareTo(y.start); });
            return items;
        }

        /// <summary>The items that overlap [from, to), in start order.</summary>
        internal static ScheduleItem[] Within(List<ScheduleItem> items, DateTime from, DateTime to)
        {
            // With from Monday 00:00 and to Tuesday 00:00, an item from Sunday 23:00 to Monday
            // 01:00 is kept and one starting Tuesday 00:00 is not. The start >= from test keeps a
            // zero-length item sitting exactly at from, which end > from alone would drop.
            return items.FindAll(delegate(ScheduleItem item) { return item.start < to && (item.end > from || item.start >= from); }).ToArray();
        }
    }

    public class DayScheduleRenderEventArgs : EventArgs
    {
        private readonly DayRenderEventArgs dayEventArgs;
        private readonly ScheduleItem[] scheduleItems;

        /// <summary>
        /// DayEventArgs carries the cell and its CalendarDay; scheduleItems holds that day's items
        /// as found by ScheduleItem.Within.
        /// </summary>
        public DayScheduleRenderEventArgs(DayRenderEventArgs dayEventArgs, ScheduleItem[] scheduleItems)
        {
            this.dayEventArgs = dayEventArgs;
            this.scheduleItems = scheduleItems;
        }

        public DayRenderEventArgs DayEventArgs { get { return dayEventArgs; } }
        public ScheduleItem[] ScheduleItems { get { return scheduleItems; } }
    }

    public delegate void DayScheduleRenderEventHandler(object sender, DayScheduleRenderEventArgs e);

    public class ScheduleItemRenderEventArgs : EventArgs
    {
        private readonly TableCell cell;
        private readonly ScheduleItem item;
        private readonly bool isOffsetCell;

        /// <summary>
        /// isOffsetCell is true when the cell does not begin at the item's own start, as in a later
        /// day column of a multi-day item or a slot that starts before the item does.
        /// </summary>
        public ScheduleItemRenderEventArgs(TableCell cell, ScheduleItem item, bool isOffsetCell)
        {
            this.cell = cell;
            this.item = item;
            this.isOffsetCell = isOffsetCell;
        }

        public TableCell Cell { get { return cell; } }
        public ScheduleItem Item { get { return item; } }
        public bool IsOffsetCell { get { return isOffsetCell; } }
    }

    public delegate void ScheduleItemRenderEventHandler(object sender, ScheduleItemRenderEventArgs e);

    public class NavigationRenderEventArgs : EventArgs
    {
        private readonly TableCell cell;
        private readonly DateTime day;

        /// <summary>
        /// Raised once per build of the day view, for the corner cell of its header row, with the
        /// first day shown.
        /// </summary>
        public NavigationRenderEventArgs(TableCell cell, DateTime day)
        {
            this.cell = cell;
            this.day = day;
        }

        public TableCell Cell { get { return cell; } }
        public DateTime Day { get { return day; } }
    }

    public delegate void NavigationRenderEventHandler(object sender, NavigationRenderEventArgs e);
}
