/*
 * Builds a calendar print view from query parameters and the user's options, renders it to an HTML
 * string, and returns that HTML or a JPEG made from it by a serviced component. Page_Load reads
 * the query and, for a real authenticated user with an mwpvtm value, looks up a per-user cache
 * entry; on a hit it clears the controls so Render streams the stored bytes. Otherwise it
 * configures the view and header controls, and Render captures their HTML, then RenderHtmlToImage
 * converts it under two static semaphores before optional rotation, sending and caching.
 * htmlOutput, imgBytes and requestKey carry state from Page_Load to Render within one request, so
 * Page_Load must run first. Failures reach OnError, which sends image requests to an error page.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Security.Principal;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.EnterpriseServices;
using System.Drawing;
using System.Drawing.Imaging;

using Microsoft.Exchange.Clients.Owa.Core;
using Microsoft.Exchange.Data.Directory;
using Microsoft.Exchange.Data.Directory.Recipient;
using Microsoft.Exchange.Data;
using Microsoft.Exchange.Clients;

using Sellalin.Shared;
using Sellalin.Shared.Utils;
using Sellalin.Com.Services.Printing;
using Sellalin.Logging;

namespace Sellalin.Exchange.Web.UI.Print
{
    /// <summary>
    /// Renders the calendar view to HTML and returns it as-is or as a JPEG. A per-user image is
    /// cached for one repeat request.
    /// </summary>
    public class MwCalendarPrintWebForm : OwaPage
    {
        protected HtmlHead Head1;
        protected HtmlForm form1;
        protected MwCalendarPrintHeader MwCalendarPrintHeader1;
        protected MwCalendarPrintWebControl mwCalendarView;
        /// <summary>
        /// Filled by Render before RenderHtmlToImage reads it; the image path depends on that order
        /// within Render.
        /// </summary>
        private string htmlOutput = null;
        /// <summary>
        /// Stays null unless mwpvtm is present and the user passes the identity checks; Render
        /// caches a new image only when it is set.
        /// </summary>
        private string requestKey;
        /// <summary>
        /// Non-null only after a cache hit in Page_Load; Render tests it to choose between sending
        /// stored bytes and rendering anew.
        /// </summary>
        private Byte[] imgBytes;
        /// <summary>
        /// Created per request around the page's Cache; both the lookup in Page_Load and the Add in
        /// Render go through it.
        /// </summary>
        private CacheManager cacheManager;

        /// <summary>
        /// Limits renders running at once. Both semaphores are static, so the limits apply to the
        /// whole AppDomain.
        /// </summary>
        private static Semaphore timedSemaphore = new Semaphore(
            MwCalendarPrintSettings.Settings.RenderImgMaxWorkerThreadExecuteCount,
            MwCalendarPrintSettings.Settings.RenderImgMaxWorkerThreadExecuteCount);
        /// <summary>
        /// Limits requests waiting or running. It is tried without waiting so that overload fails
        /// fast.
        /// </summary>
        private static Semaphore countedSemaphore = new Semaphore(
            MwCalendarPrintSettings.Settings.RenderImgMaxWorkerThreadQueueCount,
            MwCalendarPrintSettings.Settings.RenderImgMaxWorkerThreadQueueCount);

        public enum ResponseContentType
        {
            Html,
            Jpeg
        }
        /// <summary>
        /// JPEG is the default; only mwpvfmt equal to "0" switches to HTML.
        /// </summary>
        ResponseContentType responseType = ResponseContentType.Jpeg;

        public enum PageOrientationType
        {
            Portrait,
            Landscape
        }

        /// <summary>
        /// Defaults to Portrait, the enum's first member, unless mwpvorn is exactly "2".
        /// </summary>
        private PageOrientationType pageOrientation;
        private bool testExceptionHandling;
        /// <summary>
        /// Passed to CreateImage as the render width. With a configured width of 800: mwpvviw=1200
        /// gives 800, mwpvviw=600 gives 600, and "abc" gives 800.
        /// </summary>
        private int imgWidth;

        protected void Page_Load(object sender, EventArgs e)
        {
            LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.Page_Load", "method start, raw url: " + Request.RawUrl);

            // Must exist before the cache lookup below and is reused by Render to store the new
            // image.
            cacheManager = new CacheManager(Cache);
            // Width from the query is capped at the configured width. A missing or non-numeric
            // value also falls back to that width.
            if (!Int32.TryParse(Request.QueryString["mwpviw"], out imgWidth) 
                || imgWidth > MwCalendarPrintSettings.Settings.RenderImgWidth)
            {
                imgWidth = MwCalendarPrintSettings.Settings.RenderImgWidth;
            }
            // Any other value, including a missing one, keeps portrait.
            if ("2" == Request.QueryString["mwpvorn"])
            {
                pageOrientation = PageOrientationType.Landscape;
            }

            if ("1" == Request.QueryString["mwpvexh"])
            {
                testExceptionHandling = true;
            }

            if ("0" == Request.QueryString["mwpvfmt"])
            {
                responseType = ResponseContentType.Html;
            }

            // Set to false only by a cache hit, which skips configuring the view.
            Boolean doControls = true;
            // Caching needs both an mwpvtm value and a real authenticated user. The key combines
            // the user name and the full query string, so one user's image never matches another's
            // key.
            if (!String.IsNullOrEmpty(Request.QueryString["mwpvtm"]))
            {
                // The cast requires a WindowsIdentity; any other identity type makes it throw
                // before the cache is consulted.
                WindowsIdentity windowsIdentity = (WindowsIdentity)HttpContext.Current.User.Identity;
                if (windowsIdentity.IsAuthenticated && !windowsIdentity.IsAnonymous && !windowsIdentity.IsGuest && !windowsIdentity.IsSystem)
                {
                    // Because the whole query string is part of the key, a change of view, date,
                    // width, orientation or format gives a different key and so a fresh render.
                    this.requestKey = windowsIdentity.Name + Request.QueryString["mwpvtm"] + Request.QueryString.ToString();
                    LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.Page_Load", "request key = " + this.requestKey);
                    // Remove, not Get: a cached image is served only once and then dropped.
                    imgBytes = (Byte[])cacheManager.Remove(requestKey);
                    // A miss, or a key already consumed, leaves imgBytes null and the view is
                    // built normally.
                    if (imgBytes != null)
                    {
                        doControls = false;
                    }
                }
            }

            if (!doControls)
            {   // used a cached image; most be very fast
                // A cached image skips building the view entirely; Render sends the stored bytes.
                this.Controls.Clear();
            }
            else
            {
                // The folder comes from the id query value and the mailbox from the user's primary
                // SMTP address in the directory.
                mwCalendarView.OwaFolderId = Request.QueryString["id"];
                mwCalendarView.Mailbox = ((ADRecipient)UserContext.MailboxIdentity.GetADUser()).PrimarySmtpAddress.ToString();
                mwCalendarView.TimeFormat = UserContext.UserOptions.TimeFormat;
                // An empty time zone option falls back to the server's standard time zone name.
                mwCalendarView.TimeZone = String.IsNullOrEmpty(UserContext.UserOptions.TimeZone)
                    ? System.TimeZone.CurrentTimeZone.StandardName : UserContext.UserOptions.TimeZone;
                // Defaults only; values already given to the control take precedence over user
                // options.
                if (mwCalendarView.FirstDayOfWeek == null)
                {
                    mwCalendarView.FirstDayOfWeek = UserContext.UserOptions.WeekStartDay;
                }

                // Zero means the interval was not set, so the user's hour increment is used
                // unchanged. A set value must divide 60: 15 gives remainder 0 and is kept, while
                // 45 gives 60 % 45 = 15 and is replaced by 30.
                if (mwCalendarView.IntervalMin == 0)
                {
                    mwCalendarView.IntervalMin = UserContext.UserOptions.HourIncrement;
                }
                else if (60 % mwCalendarView.IntervalMin != 0) // can't divide into hour equally
                { // change it to 30 min
                    mwCalendarView.IntervalMin = 30;
                }
                mwCalendarView.WeekdayDateFormat = UserContext.UserOptions.GetWeekdayDateFormat(false);

                mwCalendarView.PrevImgUrl = MapPath2FileProtocol("/owa/" + GetThemeFileUrl(ThemeFileId.NavigationPreviousEnabled));
                mwCalendarView.NextImgUrl = MapPath2FileProtocol("/owa/" + GetThemeFileUrl(ThemeFileId.NavigationNextEnabled));
                mwCalendarView.AttachImgUrl = MapPath2FileProtocol("/owa/" + GetThemeFileUrl(ThemeFileId.AttachmentSmallIcon));
                mwCalendarView.PrivateImgUrl = MapPath2FileProtocol("/owa/" + GetThemeFileUrl(ThemeFileId.CalendarPrivateSmallIcon));
                mwCalendarView.RecurrImgUrl = MapPath2FileProtocol("/owa/" + GetThemeFileUrl(ThemeFileId.CalendarRecurrenceSmallIcon));
                mwCalendarView.RecurrExImgUrl = MapPath2FileProtocol("/owa/" + GetThemeFileUrl(ThemeFileId.CalendarRecurRedAlertSmallIcon));
                // Image descriptions and the untitled text come from the localized string
                // resources.
                mwCalendarView.PrevImgDesc = Strings.PreviousPage;
                mwCalendarView.NextImgDesc = Strings.NextPage;
                mwCalendarView.AttachImgDesc = Strings.Attachment;
                mwCalendarView.PrivateImgDesc = Strings.PrivateAppointment;
                mwCalendarView.RecurrImgDesc = Strings.Recurrence;
                mwCalendarView.RecurrExImgDesc = Strings.RecurrenceException;
                mwCalendarView.UntitledAppointment = Strings.UntitledAppointment;

                // The view type and date are read from the query; the header below is filled only
                // after these are set, since it copies the view name and date from the control.
                mwCalendarView.Mode = GetViewType();
                mwCalendarView.SelectedLocalDate = GetSelectedDate();

                MwCalendarPrintHeader1.ViewName = mwCalendarView.GetViewName();
                MwCalendarPrintHeader1.UserFullName = ((ADObject)UserContext.MailboxIdentity.GetADUser()).Name;
                MwCalendarPrintHeader1.SelectedDate = mwCalendarView.SelectedLocalDate;
                // Month view shows only month and year in the header through the culture's
                // YearMonthPattern.
                if (mwCalendarView.Mode == MwCalendarViewBaseControl.ViewType.Month)
                {
                    MwCalendarPrintHeader1.DateFormat
                        = System.Globalization.DateTimeFormatInfo.CurrentInfo.YearMonthPattern;
                }
            }

            LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.Page_Load",
                String.Format("Method ended for calendar id: {0} mailbox:{1}, time zone: {2}, selected date: {3}",
                mwCalendarView.OwaFolderId, mwCalendarView.Mailbox, mwCalendarView.TimeZone, mwCalendarView.SelectedLocalDate));
        }

        private void SendImageResponse(StreamedImage img)
        {
            LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.SendImageResponse", "send image response");
            // Clearing drops any buffered output so the body holds only JPEG bytes, and NoCache
            // keeps clients from caching the image.
            Response.Clear();
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.ContentType = "image/jpeg";
            // Re-encodes to JPEG from the decoded image, so the rotation done before this call is
            // kept.
            img.Image.Save(Response.OutputStream, ImageFormat.Jpeg);
            Response.OutputStream.Flush();
            // Closing the output stream ends the body; nothing written afterwards reaches the
            // client.
            Response.OutputStream.Close();
            LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.SendImageResponse", "method end");
        }

        protected override void OnError(EventArgs e)
        {
            LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.OnError", "method start");

            Boolean generateErrorImage = false;
            // The exception that ended processing of this request.
            Exception error = Server.GetLastError();

            Trace.Write("Message", error.Message);
            Trace.Write("Source", error.Source);
            Trace.Write("Stack Trace", error.StackTrace);

            // For image requests every error is sent to the error page so that an image still
            // comes back. HTML requests only do this for MwException, directly or as the inner
            // exception.
            if (ResponseContentType.Html != responseType)
            {
                // Added only for image requests, alongside the exception item set below, in
                // Context.Items, which survives the transfer.
                Context.Items.Add("error2Image", "1");
                generateErrorImage = true;
            }
            else if (error is MwException ||
                (error.InnerException != null && error.InnerException is MwException))
            {
                generateErrorImage = true;
            }

            if (generateErrorImage)
            {
                // Server.Transfer with true keeps the query string and form, so the error page
                // sees the same request values.
                Context.Items.Add("MwCalendarViewException", error);
                // With Server.Transfer the lines after it normally do not run, because the
                // transfer ends the response.
                Server.Transfer("MwCalendarPrintError.aspx", true);
                Server.ClearError();
            }
            else
            {
                // Errors not handled above are logged at error level and left to the base page's
                // error handling.
                LogUtil.Log(LoggingLevel.Error, error.Source, error.Message, error);
                base.OnError(e);
            }

            LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.OnError", "method end");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.Render", "method start");
            // Set only by a cache hit in Page_Load.
            if (this.imgBytes != null)
            {
                // Cached bytes are sent directly without being rendered again.
                using (StreamedImage image = new StreamedImage(
                          new MemoryStream(this.imgBytes, false)))
                {
                    this.SendImageResponse(image);
                }
            }
            else
            {
                // The page is first rendered into a string; that HTML is either sent or handed to
                // the image renderer.
                StringBuilder sb = new StringBuilder();
                using (StringWriter sw = new StringWriter(sb))
                {
                    using (HtmlTextWriter htw = new HtmlTextWriter(sw))
                    {
                        // The base render goes into a private writer, so the real writer receives
                        // nothing unless the HTML format was asked for.
                        base.Render(htw);
                    }
                }
                htmlOutput = sb.ToString();

                if (ResponseContentType.Html == responseType)
                {
                    writer.Write(htmlOutput);
                }
                else if (ResponseContentType.Jpeg == responseType)
                {
                    // RenderHtmlToImage returns an image or throws, so this block runs only with a
                    // usable image; a throw goes to OnError.
                    using (StreamedImage image = this.RenderHtmlToImage())
                    {
                        if (PageOrientationType.Landscape == pageOrientation)
                        {
                            LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.Render", "Flip to Landscape");
                            // A 90-degree turn swaps the axes, so the width given to the renderer
                            // becomes the height of the sent image.
                            image.Image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        }
                        this.SendImageResponse(image);
                        // Caching happens after sending, so the first response is not delayed by
                        // the extra encode; the next request with the same key is served from the
                        // cache.
                        if (!String.IsNullOrEmpty(this.requestKey))
                        {
                            // Only images below the size limit are cached. The size checked is the
                            // original stream, but the stored bytes are re-encoded after any
                            // rotation.
                            if (image.Stream.Length <
                                 MwCalendarPrintSettings.Settings.CacheImgMaxSizeKB * 1024)
                            {
                                // With CacheImgMaxSizeKB set to 200, the limit is 200 * 1024 =
                                // 204800 bytes of the renderer's original stream.
                                using (MemoryStream imageStream = new MemoryStream())
                                {
                                    image.Image.Save(imageStream, ImageFormat.Jpeg);
                                    cacheManager.Add(this.requestKey, imageStream.ToArray());
                                }
                            }
                            else
                            {
                                LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.Render", "Image not cached - exceeded size limit");
                            }
                        }
                        LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.Render", "method end");
                    }
                }
            }
        }

        /// <summary>
        /// Renders htmlOutput to an image under both throttles. A full queue throws at once; no
        /// slot within the wait time throws after waiting.
        /// </summary>
        private StreamedImage RenderHtmlToImage()
        {
            LogUtil.Log(LoggingLevel.Debug, "MwCalendarPrintWebForm.RenderHtmlToImage", "method start");
            StreamedImage img = null;

            // A zero timeout returns at once: false when the queue is full, in which case nothing
            // was taken and nothing is released.
            if (MwCalendarPrintWebForm.countedSemaphore.WaitOne(0, false))
            {
                // Stays null when counters are not initialised, so both finally blocks skip the
                // timing.
                Stopwatch imgProcessTimer = null;
                try
                {
                    // The stopwatch starts before the timed wait, so the recorded time includes
                    // waiting for an execute slot as well as rendering.
                    if (PrintPerformanceCounters.PerformanceCountersInitialized)
                    {
                        imgProcessTimer = new Stopwatch();
                        imgProcessTimer.Start();
                    }

                    // Holds a counted slot while it waits for one of the execute slots.
                    if (MwCalendarPrintWebForm.timedSemaphore.WaitOne(MwCalendarPrintSettings.Settings.RenderImgMaxWorkerThreadWait, false))
                    {
                        RenderImageServicedComponent serviceComponent = null;
                        try
                        {
                            Byte[] imgBytes;
                            // A new component per render, disposed in the inner finally whether
                            // CreateImage succeeds or throws.
                            serviceComponent = new RenderImageServicedComponent();
                            imgBytes = serviceComponent.CreateImage(
                                this.htmlOutput,
                                imgWidth,
                                MwCalendarPrintSettings.Settings.RenderImgMaxHeight,
                                MwCalendarPrintSettings.Settings.RenderImgTimeout
                            );
                            // The stream over the returned bytes is read-only; the caller disposes
                            // the image.
                            img = new StreamedImage(
                                    new MemoryStream(imgBytes, false));

                            if (PrintPerformanceCounters.PerformanceCountersInitialized)
                            {
                                // Success is counted only after CreateImage returned and the image
                                // was built from its bytes.
                                PrintPerformanceCounters.ImgRenderPerSec.Increment();
                                PrintPerformanceCounters.TotalImgRenderSuccess.Increment();
                            }
                        }
                        catch (Exception)
                        {
                            if (PrintPerformanceCounters.PerformanceCountersInitialized)
                            {
                                PrintPerformanceCounters.TotalImgRenderFailed.Increment();
                            }
                            // Rethrown after counting so OnError can produce the error response.
                            throw;
                        }
                        finally
                        {
                            try
                            {
                                if (serviceComponent != null)
                                {
                                    serviceComponent.Dispose();
                                }
                            }
                            finally
                            {
                                // Always released, even when Dispose throws, so no execute slot
                                // leaks.
                                MwCalendarPrintWebForm.timedSemaphore.Release();
                                if (PrintPerformanceCounters.PerformanceCountersInitialized)
                                {
                                    // Recording the time stops the stopwatch, so the outer finally
                                    // skips it and the time is never counted twice.
                                    if (imgProcessTimer != null && imgProcessTimer.IsRunning)
                                    {
                                        imgProcessTimer.Stop();
                                        PrintPerformanceCounters.AvgImgRenderWaitTime.IncrementBy(imgProcessTimer.ElapsedMilliseconds);
                                        PrintPerformanceCounters.AvgImgRenderWaitTimeBase.Increment();
                                        PrintPerformanceCounters.AvgImgRenderWaitTime.NextValue();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if (PrintPerformanceCounters.PerformanceCountersInitialized)
                        {
                            PrintPerformanceCounters.TotalImgRenderFailed.Increment();
                        }
                        // No execute slot was taken on this path, so only the counted slot is
                        // released, by the outer finally.
                        throw new MwServerBusyException("time out");
                    }
                }
                finally
                {
                    // The outer finally also records the wait time when the timed wait failed or
                    // threw.
                    MwCalendarPrintWebForm.countedSemaphore.Release();
                    if (PrintPerformanceCounters.PerformanceCountersInitialized)
                    {
                        if (imgProcessTimer != null && imgProcessTimer.IsRunning)
                        {
                            imgProcessTimer.Stop();
                            PrintPerformanceCounters.AvgImgRenderWaitTime.IncrementBy(imgProcessTimer.ElapsedMilliseconds);
                            PrintPerformanceCounters.AvgImgRenderWaitTimeBase.Increment();
                            PrintPerformanceCounters.AvgImgRenderWaitTime.NextValue();
                        }
                    }
                }
            }
            else
            {
                if (PrintPerformanceCounters.PerformanceCountersInitialized)
                {
                    PrintPerformanceCounters.TotalImgRenderFailed.Increment();
                }
                // Thrown without taking either slot; OnError turns it into the error response.
                throw new MwServerBusyException("max connections");
            }
            // Non-null on every return, since each failing path throws instead.
            return img;
        }

        public string GetThemeFileUrl(ThemeFileId themeFileId)
        {
            // Captures what RenderThemeFileUrl writes into a string instead of the response.
            StringBuilder sb = new StringBuilder();
            StringWriter writer = new StringWriter(sb);
            this.UserContext.RenderThemeFileUrl(writer, themeFileId);
            return sb.ToString();
        }

        public string MapPath2FileProtocol(string virPath)
        {
            string path = Server.MapPath(virPath);
            if (!String.IsNullOrEmpty(path)) // otherwise empty string
            {
                path = path.Replace('\\', '/');
                path = "file:///" + path;
            }
            return Server.UrlPathEncode(path);
        }

        private MwCalendarViewBaseControl.ViewType GetViewType()
        {
            MwCalendarViewBaseControl.ViewType viewType = MwCalendarViewBaseControl.ViewType.Default;
            // The key is compared in lower case, so "WW" and "ww" both give WorkWeek; a missing or
            // empty key gives Default.
            string viewKey = Request.QueryString["mwpvt"];
            if (!String.IsNullOrEmpty(viewKey))
            {
                viewKey = viewKey.ToLower();
                if ("ww" == viewKey)
                {
                    viewType = MwCalendarViewBaseControl.ViewType.WorkWeek;
                }
                else if ("m" == viewKey)
                {
                    viewType = MwCalendarViewBaseControl.ViewType.Month;
                }
                else if ("d" == viewKey)
                {
                    viewType = MwCalendarViewBaseControl.ViewType.Day;
                }
                else if ("w2" == viewKey)
                {
                    viewType = MwCalendarViewBaseControl.ViewType.Week2Column;
                }
                else
                { // "w"
                    // Any other non-empty value, not only "w", gives Week.
                    viewType = MwCalendarViewBaseControl.ViewType.Week;
                }
            }
            return viewType;
        }

        protected DateTime GetSelectedDate()
        {
            // Uses the server's local clock, not the user's time zone.
            DateTime selectedDate = System.DateTime.Now;
            DateTime today = new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day);
            string query_year = Request.QueryString["yr"];
            string query_month = Request.QueryString["mn"];
            string query_day = Request.QueryString["dy"];
            int yr, mn, dy;

            // All of yr, mn and dy must be present and numeric; otherwise today's date on the
            // server is used.
            if (!String.IsNullOrEmpty(query_year) && Int32.TryParse(query_year, out yr)
                    && !String.IsNullOrEmpty(query_month) && Int32.TryParse(query_month, out mn)
                    && !String.IsNullOrEmpty(query_day) && Int32.TryParse(query_day, out dy))
            {
                try
                {
                    // The constructor throws when the numbers form no real date, such as day 31 in
                    // April.
                    selectedDate = new DateTime(yr, mn, dy);
                }
                catch (Exception)
                {
                    // A numeric but impossible date, such as month 13, is reported as an invalid
                    // "Date" parameter.
                    throw new MwInvalidParameterException("Date");
                }
            }
            else
            {
                // Time of day is stripped, so the fallback is midnight of the server's current
                // date.
                selectedDate = today;
            }
            return selectedDate;
        }
    }
}
