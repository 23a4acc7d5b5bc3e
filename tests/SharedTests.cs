/*
 * Tests time zone conversion and the logger directly, without the site. ToZone and ToUtc parse
 * wall-clock strings, look the zone up by name in the TimeZoneManager singleton, and convert
 * through the project's own TimeZoneInfo. The logging test attaches a TextWriterTraceListener to
 * capture what LogUtil writes. The last test runs logging in a new AppDomain whose configuration
 * file is empty, so that run gets fresh static state and no inherited settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using Sellalin.Logging;
using Sellalin.Shared.Utils;
using Xunit;
using TimeZoneInfo = Sellalin.Shared.Utils.TimeZoneInfo;

namespace Sellalin.Tests
{
    public class SharedTests
    {
        private static DateTime ToZone(string zone, string utc)
        {
            // GetTimeZoneInfo gives null for an unknown name, and the conversion then falls back
            // to the server's local zone, as tested further down.
            return TimeZoneInfo.ConvertUtcToTimeZone(DateTime.Parse(utc), TimeZoneManager.Instance.GetTimeZoneInfo(zone));
        }

        private static DateTime ToUtc(string zone, string local)
        {
            return TimeZoneInfo.ConvertTimeZoneToUtc(DateTime.Parse(local), TimeZoneManager.Instance.GetTimeZoneInfo(zone));
        }

        /// <summary>
        /// Rows come in pairs around each clock change: one minute before it and exactly at it. For
        /// western Europe, 00:59 UTC gives 01:59, and 01:00 UTC jumps to 03:00. For the Pacific
        /// zone, 09:59 UTC gives 01:59 at UTC-8, while 10:00 gives 03:00 at UTC-7. The Australian
        /// rows change in the opposite season and land on the next calendar day. A lowercase name
        /// and the Daylight Time name must also resolve.
        /// </summary>
        [Theory]
        [InlineData("W. Europe Standard Time", "2024-03-31 00:59", "2024-03-31 01:59")]
        [InlineData("W. Europe Standard Time", "2024-03-31 01:00", "2024-03-31 03:00")]
        [InlineData("W. Europe Daylight Time", "2024-10-27 00:59", "2024-10-27 02:59")]
        [InlineData("W. Europe Standard Time", "2024-10-27 01:00", "2024-10-27 02:00")]
        [InlineData("Pacific Standard Time", "2024-03-10 09:59", "2024-03-10 01:59")]
        [InlineData("Pacific Standard Time", "2024-03-10 10:00", "2024-03-10 03:00")]
        [InlineData("Pacific Standard Time", "2024-11-03 08:59", "2024-11-03 01:59")]
        [InlineData("pacific standard time", "2024-11-03 09:00", "2024-11-03 01:00")]
        [InlineData("AUS Eastern Standard Time", "2024-04-06 15:59", "2024-04-07 02:59")]
        [InlineData("AUS Eastern Standard Time", "2024-04-06 16:00", "2024-04-07 02:00")]
        [InlineData("AUS Eastern Standard Time", "2024-10-05 15:59", "2024-10-06 01:59")]
        [InlineData("AUS Eastern Standard Time", "2024-10-05 16:00", "2024-10-06 03:00")]
        [InlineData("Coordinated Universal Time", "2024-07-01 12:00", "2024-07-01 12:00")]
        public void UtcToZoneOnBothSidesOfEachChange(string zone, string utc, string local)
        {
            Assert.Equal(DateTime.Parse(local), ToZone(zone, utc));
        }

        /// <summary>
        /// Before western Europe's spring change, a local 01:30 maps to 00:30 UTC at one hour
        /// ahead. After it, 03:30 maps to 01:30 at two hours ahead. On the autumn day, 03:00 is
        /// already back to one hour ahead and maps to 02:00.
        /// </summary>
        [Theory]
        [InlineData("W. Europe Standard Time", "2024-03-31 01:30", "2024-03-31 00:30")]
        [InlineData("W. Europe Standard Time", "2024-03-31 03:30", "2024-03-31 01:30")]
        [InlineData("W. Europe Standard Time", "2024-10-27 03:00", "2024-10-27 02:00")]
        [InlineData("Pacific Standard Time", "2024-07-01 12:00", "2024-07-01 19:00")]
        [InlineData("Pacific Standard Time", "2024-11-03 03:00", "2024-11-03 11:00")]
        [InlineData("AUS Eastern Standard Time", "2024-07-01 12:00", "2024-07-01 02:00")]
        [InlineData("AUS Eastern Standard Time", "2024-12-01 12:00", "2024-12-01 01:00")]
        public void ZoneToUtcOnBothSidesOfEachChange(string zone, string local, string utc)
        {
            DateTime result = ToUtc(zone, local);
            Assert.Equal(DateTime.Parse(utc), result);
            // The result must be marked as UTC, not just hold the right wall-clock value.
            Assert.Equal(DateTimeKind.Utc, result.Kind);
        }

        [Fact]
        public void UnknownZoneIsNullAndNullIsTheServersZone()
        {
            // A name the manager lacks gives null. Passing null converts with the machine's local
            // zone. Both sides are formatted with the sortable "s" pattern, which holds no kind or
            // offset, so only the clock values are compared.
            Assert.Null(TimeZoneManager.Instance.GetTimeZoneInfo("Mars Standard Time"));
            DateTime utc = new DateTime(2024, 7, 1, 12, 0, 0, DateTimeKind.Utc);
            Assert.Equal(utc.ToLocalTime().ToString("s"), TimeZoneInfo.ConvertUtcToTimeZone(utc, null).ToString("s"));
        }

        [Fact]
        public void LogUtilWritesWhatItsLevelAllowsAndDropsTheRest()
        {
            StringWriter log = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            // The listener is removed in finally, so later tests never write into this
            // StringWriter even if a call here throws.
            Trace.Listeners.Add(listener);
            try
            {
                // The configured level lets the ERROR, MID and MIN entries through and drops Info,
                // Debug and the FULL object dump. An entry made from an exception alone prints
                // empty source brackets, and a given cause's message is printed too.
                LogUtil.Log(LoggingLevel.ERROR, "src", "an error");
                LogUtil.Log(LoggingLevel.MID, new InvalidOperationException("a warning"));
                LogUtil.Log(LoggingLevel.MIN, "src", "with cause", new Exception("the cause"));
                LogUtil.Log(LoggingLevel.Info, "src", "some info");
                LogUtil.Log(LoggingLevel.Debug, "src", "a detail");
                LogUtil.LogXmlSerializedObject(LoggingLevel.FULL, "src", new object());
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            string text = log.ToString();
            Assert.Contains("Error: [src] an error", text);
            Assert.Contains("Warning: [] a warning", text);
            Assert.Contains("[src] with cause", text);
            Assert.Contains("the cause", text);
            Assert.DoesNotContain("some info", text);
            Assert.DoesNotContain("a detail", text);
            Assert.DoesNotContain("Type:", text);
        }

        /// <summary>
        /// Runs inside the second AppDomain, so it sees that domain's empty configuration and its
        /// own copy of every static. Log must return without throwing, and the counters flag must
        /// read false there.
        /// </summary>
        private static void LogAndCountWithoutTheLoggingContainer()
        {
            LogUtil.Log(LoggingLevel.ERROR, "src", "an error");
            Assert.False(Sellalin.Exchange.Web.UI.Print.PrintPerformanceCounters.PerformanceCountersInitialized);
        }

        [Fact]
        public void WithoutTheLoggingContainerLoggingDoesNotThrowAndTheCountersStillLoad()
        {
            string config = Path.Combine(Path.GetTempPath(), "no-unity.config");
            // The file holds only an empty configuration element, so the new domain gets none of
            // the settings from the test project's own config.
            File.WriteAllText(config, "<configuration/>");
            AppDomain domain = AppDomain.CreateDomain("no-unity", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // DoCallBack takes a delegate to a static method with no captured state, which is
                // why the work lives in a separate private static method. The domain is unloaded
                // in finally even when the assertion fails.
                domain.DoCallBack(LogAndCountWithoutTheLoggingContainer);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }
    }
}
