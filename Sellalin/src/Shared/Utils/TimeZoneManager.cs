/*
 * Loads the time zone list once, in the static constructor, and lets callers find a zone by any of
 * its names through the single Instance. A load failure is rethrown as MwException. The runtime
 * surfaces that as a TypeInitializationException on first use, and the type stays unusable
 * afterwards.
 */
using System;

namespace Sellalin.Shared.Utils
{
  public sealed class TimeZoneManager
  {
    static TimeZoneManager()
    {
      try
      {
        zones = TimeZoneInfo.GetTimeZonesFromRegistry();
      }
      catch (Exception ex)
      {
        throw new MwException(ex.Message, ex);
      }      
    }

    private static readonly TimeZoneManager instance = new TimeZoneManager();
    private static readonly TimeZoneInfo[] zones;
    private TimeZoneManager()
    {
    }

    public static TimeZoneManager Instance
    {
      get { return instance; }
    }

    /// <summary>
    /// Linear search returning the first zone whose key, standard or daylight name matches exactly
    /// (ordinal and case-sensitive), or null when none does.
    /// </summary>
    public TimeZoneInfo GetTimeZoneInfo(string timeZoneName)
    {
      return Array.Find(zones, delegate(TimeZoneInfo zone)
        {
          return 
            String.Equals(zone.KeyName, timeZoneName) || 
            String.Equals(zone.StandardName, timeZoneName) ||
            String.Equals(zone.DaylightName, timeZoneName);
        }
      );
    } 

  }
}
