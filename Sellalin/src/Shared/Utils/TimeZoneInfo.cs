using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Sellalin.Shared.Utils
{
    /// <summary>
    /// A Windows time zone as the registry keeps it under
    /// HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones, with its daylight saving rules
    /// from the "TZI" value. A null zone stands for the server's local zone.
    /// </summary>
    public class TimeZoneInfo
    {
        private const string TimeZonesKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones";

        private string keyName;
        private string displayName;
        private string standardName;
        private string daylightName;
        // TZI: bias, standard bias and daylight bias in minutes (UTC = local + bias), then the
        // SYSTEMTIME dates of the change to standard and to daylight time.
        private int bias;
        private int standardBias;
        private int daylightBias;
        private ushort[] standardDate;
        private ushort[] daylightDate;

        public string KeyName
        {
            get { return keyName; }
        }

        public string DisplayName
        {
            get { return displayName; }
        }

        public string StandardName
        {
            get { return standardName; }
        }

        public string DaylightName
        {
            get { return daylightName; }
        }

        public static TimeZoneInfo[] GetTimeZonesFromRegistry()
        {
            List<TimeZoneInfo> zones = new List<TimeZoneInfo>();
            using (RegistryKey zonesKey = Registry.LocalMachine.OpenSubKey(TimeZonesKey))
            {
                foreach (string name in zonesKey.GetSubKeyNames())
                {
                    using (RegistryKey key = zonesKey.OpenSubKey(name))
                    {
                        TimeZoneInfo zone = new TimeZoneInfo();
                        zone.keyName = name;
                        zone.displayName = (string)key.GetValue("Display");
                        zone.standardName = (string)key.GetValue("Std");
                        zone.daylightName = (string)key.GetValue("Dlt");
                        byte[] tzi = (byte[])key.GetValue("TZI");
                        zone.bias = BitConverter.ToInt32(tzi, 0);
                        zone.standardBias = BitConverter.ToInt32(tzi, 4);
                        zone.daylightBias = BitConverter.ToInt32(tzi, 8);
                        zone.standardDate = ReadSystemTime(tzi, 12);
                        zone.daylightDate = ReadSystemTime(tzi, 28);
                        zones.Add(zone);
                    }
                }
            }
            return zones.ToArray();
        }

        public static DateTime ConvertUtcToTimeZone(DateTime utc, TimeZoneInfo tz)
        {
            utc = utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            if (tz == null)
            {
                return DateTime.SpecifyKind(utc.ToLocalTime(), DateTimeKind.Unspecified);
            }
            bool daylight = false;
            if (tz.HasDaylightTime)
            {
                // The change to daylight time is given in standard time, the change back in
                // daylight time.
                DateTime toDaylight = Transition(utc.Year, tz.daylightDate).AddMinutes(tz.bias + tz.standardBias);
                DateTime toStandard = Transition(utc.Year, tz.standardDate).AddMinutes(tz.bias + tz.daylightBias);
                daylight = IsDaylight(DateTime.SpecifyKind(utc, DateTimeKind.Unspecified), toDaylight, toStandard);
            }
            return DateTime.SpecifyKind(utc.AddMinutes(-(tz.bias + (daylight ? tz.daylightBias : tz.standardBias))), DateTimeKind.Unspecified);
        }

        public static DateTime ConvertTimeZoneToUtc(DateTime local, TimeZoneInfo tz)
        {
            if (tz == null)
            {
                return DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
            }
            bool daylight = false;
            if (tz.HasDaylightTime)
            {
                DateTime toDaylight = Transition(local.Year, tz.daylightDate);
                DateTime toStandard = Transition(local.Year, tz.standardDate);
                daylight = IsDaylight(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), toDaylight, toStandard);
            }
            return DateTime.SpecifyKind(local.AddMinutes(tz.bias + (daylight ? tz.daylightBias : tz.standardBias)), DateTimeKind.Utc);
        }

        private bool HasDaylightTime
        {
            get { return daylightDate[1] != 0; }
        }

        /// <summary>
        /// Daylight time lies between the two changes; in the southern hemisphere it spans the turn
        /// of the year.
        /// </summary>
        private static bool IsDaylight(DateTime time, DateTime toDaylight, DateTime toStandard)
        {
            if (toDaylight < toStandard)
            {
                return time >= toDaylight && time < toStandard;
            }
            return time >= toDaylight || time < toStandard;
        }

        /// <summary>
        /// SYSTEMTIME order: year, month, day of week, day, hour, minute, second, milliseconds. With
        /// no year, the day is the week of the month in which the change falls on that day of the
        /// week, 5 meaning the last.
        /// </summary>
        private static DateTime Transition(int year, ushort[] date)
        {
            DateTime day;
            if (date[0] != 0)
            {
                day = new DateTime(date[0], date[1], date[3]);
            }
            else
            {
                day = new DateTime(year, date[1], 1);
                day = day.AddDays(((date[2] - (int)day.DayOfWeek + 7) % 7) + 7 * (date[3] - 1));
                while (day.Month != date[1])
                {
                    day = day.AddDays(-7);
                }
            }
            return day.AddHours(date[4]).AddMinutes(date[5]).AddSeconds(date[6]).AddMilliseconds(date[7]);
        }

        private static ushort[] ReadSystemTime(byte[] tzi, int offset)
        {
            ushort[] date = new ushort[8];
            for (int i = 0; i < date.Length; i++)
            {
                date[i] = BitConverter.ToUInt16(tzi, offset + 2 * i);
            }
            return date;
        }
    }
}
