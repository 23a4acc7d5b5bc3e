using System;
using System.Diagnostics;

namespace Sellalin.Logging
{
    /// <summary>
    /// Severities, as System.Diagnostics.TraceLevel numbers them; the upper-case names are aliases.
    /// </summary>
    public enum LoggingLevel
    {
        Error = TraceLevel.Error,
        ERROR = Error,
        MIN = Error,
        MID = TraceLevel.Warning,
        Info = TraceLevel.Info,
        PERFORMANCE = Info,
        Debug = TraceLevel.Verbose,
        TRACE = Debug,
        FULL = Debug
    }

    public interface ILog
    {
        bool IsLogLevelEnabled(LoggingLevel level);
        void Log(LoggingLevel level, string msg);
        void Log(LoggingLevel level, string msg, Exception ex);
    }

    /// <summary>
    /// Writes through System.Diagnostics.Trace, at the level that the switch "Sellalin.Logging.Switch"
    /// sets in the configuration.
    /// </summary>
    public class TraceLog : ILog
    {
        private static readonly TraceSwitch traceSwitch = new TraceSwitch("Sellalin.Logging.Switch", "Sellalin print log switch", "Error");

        public bool IsLogLevelEnabled(LoggingLevel level)
        {
            return (int)level <= (int)traceSwitch.Level;
        }

        public void Log(LoggingLevel level, string msg)
        {
            Trace.WriteLine(msg, ((TraceLevel)level).ToString());
        }

        public void Log(LoggingLevel level, string msg, Exception ex)
        {
            Trace.WriteLine(msg + Environment.NewLine + ex, ((TraceLevel)level).ToString());
        }
    }
}
