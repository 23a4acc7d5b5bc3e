// Stand-in for the OWA host (Microsoft.Exchange.Clients.Owa), which is not to be had here: the types
// and members that the modules and the print pages use, one OwaContext per request and one
// UserContext per signed-in user and session, with the options of the users in the settings file
// that web.config's appSetting "OwaStub.UsersFile" names (relative to the site).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Web;
using System.Xml;
using Microsoft.Exchange.Data;
using Microsoft.Exchange.Data.Directory.Recipient;

namespace Microsoft.Exchange.Clients.Owa.Core
{
    public enum ThemeFileId
    {
        NavigationPreviousEnabled,
        NavigationNextEnabled,
        AttachmentSmallIcon,
        CalendarPrivateSmallIcon,
        CalendarRecurrenceSmallIcon,
        CalendarRecurRedAlertSmallIcon
    }

    public class Experience
    {
        public string Name;
        public string BrowserType;
        public int MajorVersion;
        public int MinorVersion;
        public string Platform;

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "{0} ({1} {2}.{3} on {4})", Name, BrowserType, MajorVersion, MinorVersion, Platform);
        }
    }

    public static class FormsRegistryManager
    {
        /// <summary>
        /// Premium for Internet Explorer 6 or later on Windows, Mobile for a mobile device, Basic for
        /// every other browser.
        /// </summary>
        public static Experience[] LookupExperiences(string browserType, int majorVersion, string platform, int minorVersion, bool isMobile)
        {
            string name = isMobile ? "Mobile"
                : ("MSIE" == browserType && majorVersion >= 6 && platform.StartsWith("Windows")) ? "Premium" : "Basic";
            return new Experience[] { new Experience { Name = name, BrowserType = browserType, MajorVersion = majorVersion, MinorVersion = minorVersion, Platform = platform } };
        }
    }

    public class WorkingHours
    {
    }

    public class UserOptions
    {
        public string TimeZone { get; set; }
        public string TimeFormat { get; set; }
        public DayOfWeek WeekStartDay { get; set; }
        public int HourIncrement { get; set; }

        public string GetWeekdayDateFormat(bool useFullWeekdayFormat)
        {
            return (useFullWeekdayFormat ? "dddd " : "ddd ") + DateTimeFormatInfo.CurrentInfo.MonthDayPattern;
        }
    }

    public class OwaIdentity
    {
        private readonly ADUser user;

        internal OwaIdentity(ADUser user)
        {
            this.user = user;
        }

        public ADRecipient GetADUser()
        {
            return user;
        }
    }

    public class UserContextBase
    {
        private readonly object sync = new object();

        public void Lock()
        {
            Monitor.Enter(sync);
        }

        public void Unlock()
        {
            Monitor.Exit(sync);
        }
    }

    public class UserContext : UserContextBase
    {
        private int browserVersion = 7;
        private int browserType = 1;
        /// <summary>
        /// Every context reports Internet Explorer 7 on Windows NT, and so the Premium experience,
        /// whatever browser sent the request; OWA takes these from the request.
        /// </summary>
        private Experience[] experiences = FormsRegistryManager.LookupExperiences("MSIE", 7, "Windows NT", 0, false);
        private UserOptions userOptions;
        private OwaIdentity mailboxIdentity;

        private static readonly Dictionary<string, UserContext> contexts = new Dictionary<string, UserContext>();

        internal UserContext(OwaIdentity mailboxIdentity, UserOptions userOptions)
        {
            this.mailboxIdentity = mailboxIdentity;
            this.userOptions = userOptions;
        }

        public string TimeZone
        {
            get { return userOptions.TimeZone; }
        }

        public UserOptions UserOptions
        {
            get { return userOptions; }
        }

        public OwaIdentity MailboxIdentity
        {
            get { return mailboxIdentity; }
        }

        public int BrowserVersion
        {
            get { return browserVersion; }
        }

        public int BrowserType
        {
            get { return browserType; }
        }

        public Experience[] Experiences
        {
            get { return experiences; }
        }

        public void RenderThemeFileUrl(TextWriter writer, ThemeFileId themeFileId)
        {
            // Always the base theme's file as a relative path, where OWA writes the URL within the
            // user's selected theme.
            writer.Write("themes/base/" + themeFileId + ".gif");
        }

        /// <summary>
        /// The context of the signed-in account in its session (the UserContext cookie); null for an
        /// account that the settings file does not list.
        /// </summary>
        internal static UserContext Find(HttpContext context)
        {
            if (context.User == null || !context.User.Identity.IsAuthenticated)
            {
                return null;
            }
            string account = context.User.Identity.Name;
            account = account.Substring(account.LastIndexOf('\\') + 1);
            HttpCookie cookie = context.Request.Cookies["UserContext"];
            string key = account + "|" + (cookie == null ? "" : cookie.Value);
            lock (contexts)
            {
                UserContext userContext;
                if (!contexts.TryGetValue(key, out userContext))
                {
                    userContext = Load(account);
                    if (userContext != null)
                    {
                        contexts[key] = userContext;
                    }
                }
                return userContext;
            }
        }

        private static UserContext Load(string account)
        {
            string file = Path.Combine(HttpRuntime.AppDomainAppPath, System.Configuration.ConfigurationManager.AppSettings["OwaStub.UsersFile"]);
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlElement user = (XmlElement)doc.SelectSingleNode(String.Format("/users/user[@account='{0}']", account.Replace("'", "")));
            if (user == null)
            {
                return null;
            }
            UserOptions options = new UserOptions();
            options.TimeZone = user.GetAttribute("timeZone");
            options.TimeFormat = user.GetAttribute("timeFormat");
            options.WeekStartDay = (DayOfWeek)Enum.Parse(typeof(DayOfWeek), user.GetAttribute("weekStartDay"));
            options.HourIncrement = Int32.Parse(user.GetAttribute("hourIncrement"), CultureInfo.InvariantCulture);
            ADUser adUser = new ADUser(user.GetAttribute("name"), new SmtpAddress(user.GetAttribute("smtp")));
            return new UserContext(new OwaIdentity(adUser), options);
        }
    }

    public class OwaContext
    {
        private readonly UserContext userContext;

        private OwaContext(UserContext userContext)
        {
            this.userContext = userContext;
        }

        public static OwaContext Current
        {
            get { return HttpContext.Current == null ? null : Get(HttpContext.Current); }
        }

        public UserContext UserContext
        {
            get { return userContext; }
        }

        public bool LoadedByFormsRegistry { get; set; }

        internal static OwaContext Get(HttpContext context)
        {
            OwaContext owaContext = context.Items["OwaContext"] as OwaContext;
            if (owaContext == null)
            {
                owaContext = new OwaContext(UserContext.Find(context));
                context.Items["OwaContext"] = owaContext;
            }
            return owaContext;
        }
    }

    public class OwaPage : System.Web.UI.Page
    {
        public UserContext UserContext
        {
            get { return OwaContext.Current.UserContext; }
        }
    }
}
