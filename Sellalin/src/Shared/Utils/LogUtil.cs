/*
 * Static logging facade. The static constructor resolves an ILog once from the Unity container
 * singleton, and every Log overload checks that the logger exists and the level is enabled before
 * formatting a message prefixed with a bracketed source. LogXmlSerializedObject adds the object's
 * XML serialization to the message. LogConfigAttribute carries a file name at assembly level.
 */
using System;
using Sellalin.Logging;
using Sellalin.Shared.IoC.Unity;
using Microsoft.Practices.Unity;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Reflection;

namespace Sellalin.Shared.Utils
{
    /// <summary>
    /// AllowMultiple is not set and defaults to false, so an assembly carries at most one of these
    /// attributes.
    /// </summary>
    [Serializable]
    [AttributeUsage(AttributeTargets.Assembly)]
    public class LogConfigAttribute : Attribute
    {
        private string fileName;

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public LogConfigAttribute()
        {
        }
    }

    public class LogUtil
    {
        /// <summary>
        /// If resolution fails, the failure goes to the Windows event log and m_log stays null. Later
        /// Log calls then write nothing.
        /// </summary>
        static LogUtil()
        {
            try
            {
                m_log = Shared.IoC.Unity.UnityContainerSingleton.Instance.Resolve<ILog>();
            }
            catch (Exception ex)
            {
                // This inner try keeps an event-log failure from escaping the static constructor,
                // where it would surface as a type initialization error on every later use of
                // LogUtil.
                try
                {
                    System.Diagnostics.EventLog.WriteEntry("Sellalin Print",
                        string.Format(System.Globalization.CultureInfo.CurrentCulture, "LogUtil failed initialize logging - err message: {0}", ex.Message),
                        EventLogEntryType.Error);
                }
                catch
                {
                    // do nothing - before resource service has been initialized exceptions will not be logged
                }
            }
        }

        private LogUtil()
        {
        }

        /// <summary>
        /// Serializes o into an in-memory string using a new XmlSerializer for type t; the using
        /// block disposes the writer before the buffer is read.
        /// </summary>
        protected static string serializeToXml(Type t, object o)
        {

            Trace.WriteLine("serializeToXml");
            StringBuilder sb = new StringBuilder();
            using (StringWriter textWriter = new StringWriter(sb))
            {
                XmlSerializer serializer = new XmlSerializer(t);
                serializer.Serialize(textWriter, o);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Frame 0 is this method and frame 1 its caller, so frame 2 is whoever called that caller,
        /// and its method name is returned.
        /// </summary>
        protected static string whoIsLogging()
        {
            Trace.WriteLine("whoIsLogging");
            StackTrace trace = new StackTrace();
            StackFrame frame = trace.GetFrame(2);
            MethodBase method = frame.GetMethod();
            return method.Name;
        }

        #region public logging util functions

        /// <summary>
        /// The level check comes first, so o is only dereferenced and serialized when the message
        /// will actually be logged.
        /// </summary>
        public static void LogXmlSerializedObject(LoggingLevel level, string src, object o)
        {
            if (m_log != null && m_log.IsLogLevelEnabled(level))
            {
                Log(level, src, string.Format(System.Globalization.CultureInfo.CurrentCulture, "Type: {0}, value: {1}", o.GetType(), serializeToXml(o.GetType(), o)));
            }
        }

        public static void Log(LoggingLevel level, string src, object msg)
        {
            if (m_log != null && m_log.IsLogLevelEnabled(level))
            {
                m_log.Log(level, string.Format(System.Globalization.CultureInfo.CurrentCulture, "[{0}] {1}", src, msg));
            }
        }

        /// <summary>
        /// Tags the entry with the exception's Source and uses its Message as the text, passing the
        /// exception itself on to the logger.
        /// </summary>
        public static void Log(LoggingLevel level, Exception ex)
        {
            if (m_log != null && m_log.IsLogLevelEnabled(level))
            {
                m_log.Log(level, string.Format(System.Globalization.CultureInfo.CurrentCulture, "[{0}] {1}", ex.Source, ex.Message), ex);
            }
        }

        public static void Log(LoggingLevel level, string src, object msg, Exception ex)
        {
            if (m_log != null && m_log.IsLogLevelEnabled(level))
            {
                m_log.Log(level, string.Format(System.Globalization.CultureInfo.CurrentCulture, "[{0}] {1}", src, msg), ex);
            }
        }

        #endregion

        /// <summary>
        /// Assigned only in the static constructor; every public method tests it for null before
        /// use.
        /// </summary>
        private static readonly ILog m_log;
    }
}
