/*
 * Holds one calendar item's fields and splits its time span into per-day pieces for day-based
 * layouts. Portion(day) clamps the item to one calendar day and returns an AppointmentDailyPortion
 * that points back to the item. Portion(start, end) walks the days of a period, calls Portion(day)
 * once per day and drops zero-length pieces. AppointmentDailyPortionComparer then orders those
 * pieces by their clamped start. All day arithmetic uses only the date part of the given DateTime
 * values, with no time zone conversion.
 */
using System;
using System.Collections.Generic;

namespace Sellalin.Exchange.Web.UI
{
  public class Appointment
  {
    private String id;
    private DateTime start;
    private DateTime end;
    private String source;
    private String subject;
    private String location;
    private String status;
    private Boolean isallday;
    private Boolean isprivate;
    private Boolean isRecurring;
    private Boolean hasAttachments;
    private Boolean isMeeting;
    private String categories;
    private String organizer;
    private String recurrenceType;
    private String body;

    public String Body
    {
      get { return body; }
      set { body = value; }
    }

    public String RecurrenceType
    {
      get { return recurrenceType; }
      set { recurrenceType = value; }
    }

    public String Organizer
    {
      get { return organizer; }
      set { organizer = value; }
    }

    public Boolean IsMeeting
    {
      get { return isMeeting; }
      set { isMeeting = value; }
    }

    public Boolean HasAttachments
    {
      get { return hasAttachments; }
      set { hasAttachments = value; }
    }

    public Boolean IsRecurring
    {
      get { return isRecurring; }
      set { isRecurring = value; }
    }

    public String Categories
    {
      get { return categories; }
      set { categories = value; }
    }

    public String Id
    {
        get { return id; }
        set { id = value; }
    }
    public DateTime Start
    {
      get { return start; }
      set { start = value; }
    }
    public DateTime End
    {
      get { return end; }
      set { end = value; }
    }
    public String Source
    {
      get { return source; }
      set { source = value; }
    }
    public String Subject
    {
      get { return subject; }
      set { subject = value; }
    }
    public String Location
    {
      get { return location; }
      set { location = value; }
    }
    public String Status
    {
      get { return status; }
      set { status = value; }
    }
    public Boolean Isallday
    {
      get { return isallday; }
      set { isallday = value; }
    }
    public Boolean Isprivate
    {
      get { return isprivate; }
      set { isprivate = value; }
    }

    /// <summary>
    /// Subject, location and body are cut to their first character followed by their length, so a
    /// subject "Review" prints as "R6". Null or empty values print as empty. The other fields print
    /// in full, with dates in the current culture's default format.
    /// </summary>
    public override string ToString()
    {
      return 
        String.Format(
          "Appointment: id: {0}, start: {1}, end: {2}, source: {3}, subject: {4}, location: {5}, status: {6}, isallday: {7}, isprivate: {8}, isRecurring: {9}, hasAttachments: {10}, isMeeting: {11}, categories: {12}, organizer: {13}, recurrenceType: {14}, body: {15}",
          id, start, end, source, String.IsNullOrEmpty(subject)? subject : String.Format("{0}{1}", subject[0], subject.Length), String.IsNullOrEmpty(location)? location : String.Format("{0}{1}", location[0], location.Length), status, isallday, isprivate, isRecurring, hasAttachments, isMeeting, categories, organizer, recurrenceType, String.IsNullOrEmpty(body)? body : String.Format("{0}{1}", body[0], body.Length)); 
    }

    // portion of this appointment that lies within this day
    public AppointmentDailyPortion Portion( DateTime day )
    {
      // Returns null when the item starts at or after the next midnight, or ends before this day's
      // midnight. Otherwise the result is clamped to [dayStart, dayEnd). For an item from 22:00 Mon
      // to 02:00 Tue with day = Tue, the portion is 00:00 to 02:00 Tue.
      AppointmentDailyPortion result = null;
      DateTime startPortion;
      DateTime endPortion;

      // The time of day is dropped, so any time on the same date selects the same day window
      // [dayStart, dayEnd).
      DateTime dayStart = new DateTime( day.Year, day.Month, day.Day );
      DateTime dayEnd = dayStart.AddDays( 1 );

      // The End >= dayStart test also admits an item that ends exactly at this day's midnight.
      // That gives a zero-length portion from dayStart to dayStart, which the period overload
      // filters out.
      if( Start < dayEnd && End >= dayStart )
      {
        if( Start >= dayStart && Start < dayEnd )
        {
          startPortion = this.Start;
        }
        else 
        {
          startPortion = dayStart;
        }

        if( End <= dayEnd )
        {
          endPortion = End;
        }
        else
        {
          endPortion = dayEnd;
        }

        result = new AppointmentDailyPortion( this, startPortion, endPortion );
      }
      return result;
    }

    /// <summary>
    /// Returns one portion per calendar day on which the item has nonzero time inside the period,
    /// in day order, or an empty list when the item misses the period. Days run from the later of
    /// the item start and periodStart, up to but not including periodEnd's date, so a periodEnd of
    /// Wed 10:00 covers days only through Tue. Portions are clamped to whole days, not to the times
    /// of periodStart or periodEnd.
    /// </summary>
    public List<AppointmentDailyPortion> Portion( DateTime periodStart, DateTime periodEnd )
    {
      List<AppointmentDailyPortion> result = new List<AppointmentDailyPortion>();

      DateTime iterationStart = this.Start > periodStart? this.Start: periodStart;
      iterationStart = new DateTime( iterationStart.Year, iterationStart.Month, iterationStart.Day );
      DateTime iterationEnd = new DateTime( periodEnd.Year, periodEnd.Month, periodEnd.Day );
      // When the item ends before the period's last date, the loop stops after the item's end date
      // instead. Example: an item from Mon 22:00 to Tue 02:00, with a period from Mon to Fri,
      // gives iterationEnd Wed. The loop then visits Mon (22:00 to 24:00) and Tue (00:00 to
      // 02:00).
      if( this.End < iterationEnd )
      {
        iterationEnd = new DateTime( this.End.Year, this.End.Month, this.End.Day ).AddDays( 1 );
      }

      // start is after this period or end is before this period -> not our concern
      if( this.End >= iterationStart && this.Start < iterationEnd )
      {
        AppointmentDailyPortion appPortion;
        do
        {
          appPortion = Portion( iterationStart );
          // An item ending exactly at midnight yields an empty piece on its end date. For example,
          // Mon 22:00 to Tue 00:00 produces a Tue 00:00 to 00:00 portion, which is skipped here.
          if( !( appPortion.StartPortion == appPortion.EndPortion ) )
          {
            result.Add( appPortion );
          }
          iterationStart = iterationStart.AddDays( 1 );
        } while( iterationStart < iterationEnd );
      }

      return result;
    }
  }

  /// <summary>
  /// One day's slice of an Appointment: the item reference plus the clamped start and end on that
  /// day. Start and end stay settable, and setting them changes only this slice, not the item.
  /// </summary>
  public class AppointmentDailyPortion
  {
    private Appointment item;
    private DateTime startPortion;
    private DateTime endPortion;

    public AppointmentDailyPortion( Appointment item, DateTime startPortion, DateTime endPortion )
    {
      this.item = item;
      this.startPortion = startPortion;
      this.endPortion = endPortion;
    }
    public Appointment Item
    {
      get { return item; }
    }
    public DateTime StartPortion
    {
      set { startPortion = value; }
      get { return startPortion; }
    }
    public DateTime EndPortion
    {
      set { endPortion = value; }
      get { return endPortion; }
    }
  }

  public class AppointmentDailyPortionComparer : System.Collections.Generic.IComparer<AppointmentDailyPortion>
  {
    #region IComparer<AppointmentDailyPortion> Members

    /// <summary>
    /// Orders by StartPortion alone, so slices with equal starts compare as 0 whatever their end or
    /// item. Because List.Sort is not stable, their order after sorting is not fixed.
    /// </summary>
    public int Compare( AppointmentDailyPortion x, AppointmentDailyPortion y )
    {
      int result = 0;
      if( x.StartPortion > y.StartPortion )
      {
        result = 1;
      }
      else if( x.StartPortion < y.StartPortion )
      {
        result = -1;
      }
      return result;
    }

    #endregion
  }
}
