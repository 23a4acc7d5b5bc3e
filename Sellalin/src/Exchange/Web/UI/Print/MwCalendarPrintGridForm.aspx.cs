/*
 * Code-behind for the calendar print page: on load it reads the calendar id, view type, grid style
 * and date from the query string, combines them with the signed-in user's mailbox and options, and
 * configures the print grid control. It then fills the print header from the configured grid
 * control. Errors of type MwException are handed to a separate error page. The page markup can
 * call RenderMwScriptPath to write script URLs.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Drawing.Printing;

using Sellalin.Logging;
using Sellalin.Shared;
using Sellalin.Shared.Utils;
using System.Globalization;
using Microsoft.Exchange.Clients.Owa.Core;
using Sellalin.Exchange.Data;
using Microsoft.Exchange.Data.Directory;
using Microsoft.Exchange.Data.Directory.Recipient;
using Microsoft.Exchange.Data;

namespace Sellalin.Exchange.Web.UI.Print
{
    public partial class MwCalendarPrintGridForm : OwaPage
    {
        protected void Page_Load(object sender, System.EventArgs e)
        {
            LogUtil.Log(LoggingLevel.PERFORMANCE, "MwCalendarPrintGridForm.Page_Load", 
                String.Format("method start, raw url: {0}", Request.RawUrl));

            // query parameter: id - calendar id
            MwCalendarPrintGridControl1.OwaFolderId = Request.QueryString["id"];
            MwCalendarPrintGridControl1.Mailbox = ((ADUser)UserContext.MailboxIdentity.GetADUser()).PrimarySmtpAddress.ToString();
            MwCalendarPrintGridControl1.TimeFormat = UserContext.UserOptions.TimeFormat;
            // A value already on the control is kept. Only a null one is replaced by the user's
            // week start day.
            if (null == MwCalendarPrintGridControl1.FirstDayOfWeek)
            {
                MwCalendarPrintGridControl1.FirstDayOfWeek = UserContext.UserOptions.WeekStartDay;
            }
            // If the user has no time zone option, the server's standard time zone name is used
            // instead.
            MwCalendarPrintGridControl1.TimeZone = String.IsNullOrEmpty(UserContext.UserOptions.TimeZone) ?
                TimeZone.CurrentTimeZone.StandardName :
                UserContext.UserOptions.TimeZone;
            MwCalendarPrintGridControl1.Mode = GetViewType();
            MwCalendarPrintGridControl1.SelectedLocalDate = GetSelectedDate();
            MwCalendarPrintGridControl1.GridStyle = GetGridStyleType();

            // The header is filled only after the grid control is configured, so its SelectedDate
            // copies the date the control actually received.
            MwCalendarPrintHeader1.ViewName = MwCalendarPrintGridControl1.GetViewName();
            MwCalendarPrintHeader1.UserFullName = UserContext.MailboxIdentity.GetADUser().Name;
            MwCalendarPrintHeader1.SelectedDate = MwCalendarPrintGridControl1.SelectedLocalDate;

            // Only month view switches the header to a year-month pattern. Other views keep the
            // header's own format.
            if (MwCalendarPrintGridControl1.Mode == MwCalendarViewBaseControl.ViewType.Month)
            {
                MwCalendarPrintHeader1.DateFormat = DateTimeFormatInfo.CurrentInfo.YearMonthPattern;
            }

            LogUtil.Log(LoggingLevel.PERFORMANCE, "MwCalendarPrintGridForm.Page_Load ended",
                String.Format("Calendar id: {0} mailbox:{1}, time zone: {2}, selected date: {3}", 
                    MwCalendarPrintGridControl1.OwaFolderId, 
                    MwCalendarPrintGridControl1.Mailbox, 
                    MwCalendarPrintGridControl1.TimeZone,
                    MwCalendarPrintGridControl1.SelectedLocalDate));
        }

        #region error page
        protected override void OnError(EventArgs e)
        {
            LogUtil.Log(LoggingLevel.PERFORMANCE, "MwCalendarPrintGridForm.OnError", "method start");

            Exception exc = Server.GetLastError();
            Trace.Write("Message", exc.Message);
            Trace.Write("Source", exc.Source);
            Trace.Write("Stack Trace", exc.StackTrace);
            // Only a direct MwException or one wrapped exactly one level deep counts. Deeper
            // nesting falls to the generic branch.
            if (exc is MwException || (exc.InnerException != null && exc.InnerException is MwException))
            {
                // Context.Items is the channel that carries the exception to
                // MwCalendarPrintError.aspx during the transfer.
                Context.Items.Add("MwCalendarViewException", exc);
                Server.Transfer("MwCalendarPrintError.aspx", true);
                Server.ClearError();
            }
            else
            {
                LogUtil.Log(LoggingLevel.ERROR, exc.Source, exc.Message, exc);
                base.OnError(e);
            }

            LogUtil.Log(LoggingLevel.PERFORMANCE, "MwCalendarPrintGridForm.OnError", "method end");

        }
        #endregion

        #region Query server parameters

        private MwCalendarPrintGridControl.GridStyleType GetGridStyleType()
        {
            // List is the default. It stays List for a missing, empty or unrecognised value.
            MwCalendarPrintGridControl.GridStyleType styleType = MwCalendarPrintGridControl.GridStyleType.List;
            // query string: mwpvstyl
            string style = Request.QueryString["mwpvstyl"];
            
            if (!String.IsNullOrEmpty(style))
            {
                style = style.ToLower(CultureInfo.CurrentCulture);
                // The comparison ignores case, so "GD" also selects Detail.
                if ("gd" == style)
                {
                    styleType = MwCalendarPrintGridControl.GridStyleType.Detail;
                }
            }
            return styleType;
        }

        private MwCalendarViewBaseControl.ViewType GetViewType()
        {
            MwCalendarViewBaseControl.ViewType viewType = MwCalendarViewBaseControl.ViewType.Default;
            // query string: mwpvt
            string typeName = Request.QueryString["mwpvt"];

            // A missing or empty value leaves Default. Any non-empty value that is not recognised,
            // such as "x", becomes Week, not Default.
            if (null != typeName && typeName.Length > 0)
            {
                typeName = typeName.ToLower();
                if ("ww" == typeName)
                {
                    viewType = MwCalendarViewBaseControl.ViewType.WorkWeek;
                }
                else if ("m" == typeName)
                {
                    viewType = MwCalendarViewBaseControl.ViewType.Month;
                }
                else if ("d" == typeName)
                {
                    viewType = MwCalendarViewBaseControl.ViewType.Day;
                }
                else if ("w2" == typeName)
                {
                    viewType = MwCalendarViewBaseControl.ViewType.Week2Column;
                }
                else
                {
                    viewType = MwCalendarViewBaseControl.ViewType.Week;
                }
            }
            return viewType;
        }

        protected DateTime GetSelectedDate()
        {
            DateTime now = DateTime.Now;
            // The default is today's date at midnight, from the server's local clock.
            DateTime selectedDate = new DateTime(now.Year, now.Month, now.Day);

            // query string, yr, mn, dy are used for selected date
            String yr = Request.QueryString["yr"];
            String mn = Request.QueryString["mn"];
            String dy = Request.QueryString["dy"];
            int year, month, day;

            // All three values must be present and numeric. If any one is missing or non-numeric,
            // today is kept silently and no error is raised.
            if (!String.IsNullOrEmpty(yr) && Int32.TryParse(yr, out year) &&
                !String.IsNullOrEmpty(mn) && Int32.TryParse(mn, out month) &&
                !String.IsNullOrEmpty(dy) && Int32.TryParse(dy, out day))
            {
                try
                {
                    // The numbers can parse yet still form no valid date, for example mn=13 or
                    // dy=30 with mn=2. The constructor then throws, and that is reported as an
                    // invalid Date parameter.
                    selectedDate = new DateTime(year, month, day);
                }
                catch (Exception)
                {
                    throw new MwInvalidParameterException("Date");
                }
            }

            return selectedDate;
        }

        #endregion

        public void RenderMwScriptPath(String path, string filename)
        {
            String renderPath = path ?? "";
            // A slash is added only to a non-empty path that lacks one. An empty or null path
            // stays empty, so the result then starts with the prefix.
            if (renderPath.Length > 0 && '/' != renderPath[renderPath.Length - 1])
            {
                renderPath += '/';
            }

            // Render the URL prefix provided by the client.
            String prefix = (Request.Headers["MW_CsmPrefix"] ?? "");
            // The client-supplied header is cut to its first five characters. For example, path
            // "scripts", prefix "abcdefg" and filename "a.js" give "scripts/abcdea.js".
            if (prefix.Length > 5)
            {
                prefix = prefix.Substring(0, 5);
            }
            renderPath += prefix;
            renderPath += (filename ?? "");

            // The result is written straight into the page output at the point where the markup
            // calls this method.
            Response.Output.Write(renderPath);
        }

    }
}
