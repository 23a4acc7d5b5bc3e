/*
 * Loads calendar appointments from Exchange Web Services for a date window that depends on the
 * view mode, and shapes them for display. Callers set TimeZone, SelectedLocalDate, Mode and
 * FirstDayOfWeek before the page load. OnLoad then turns the selected local date into UTC and
 * fills StartUtc and EndUtc through one of the Load*Mode methods. BindToData, called later by
 * derived controls, builds the service provider, impersonates the Windows user when configured,
 * and hands off to ReadCalendarItems. ReadCalendarItems queries that window and returns
 * Appointment objects with local times and ids converted back to store format. ConvertId and
 * GetItemCategories keep their results aligned by position with their input lists.
 */
using System;
using System.Collections.Generic;
using Sellalin.Shared;
using Sellalin.Shared.Utils;
using System.Web.UI;
using Sellalin.Logging;

namespace Sellalin.Exchange.Web.UI
{
    using System.Security.Principal;
    using System.Web;
    using System.Xml.Serialization;

    using Sellalin.Exchange.Data;
    using Sellalin.Exchange.Data.ews;
    using Sellalin.Exchange.Web.UI.GlobalRes;

    using ConvertIdType = Sellalin.Exchange.Data.ews.ConvertIdType;
    using TimeZoneInfo = Sellalin.Shared.Utils.TimeZoneInfo;

    /// <summary>
    /// Base user control for calendar views. The Load*Mode methods are virtual so a derived view
    /// can change the window, and BindToData and GetItemCategories are protected helpers for
    /// derived controls.
    /// </summary>
    public class MwCalendarViewBaseControl : UserControl
    {
        /// <summary>
        /// Null means no preference, and GetFirstDayOfWeekDate then falls back to Sunday.
        /// </summary>
        private DayOfWeek? _firstDayOfWeek = null;

        /// <summary>
        /// View layouts. Default loads the same range as Month, and the two column week variants
        /// share the Week range.
        /// </summary>
        public enum ViewType
        {
            Default = 0,
            Month,
            Week1Column,
            Week2Column,
            Day,
            WorkWeek,
            Week
        }

        private string _timeZone;
        private string _timeFormat;

        /// <summary>
        /// UTC bounds of the window sent to Exchange. The Load*Mode methods fill them during OnLoad
        /// and ReadCalendarItems reads them, so they hold no window before the load runs.
        /// </summary>
        private DateTime _startUtc;
        private DateTime _endUtc;
        /// <summary>
        /// local date (no time part)
        /// </summary>
        private DateTime selectedLocalDate;
        /// <summary>
        /// UTC instant of the start of the selected local date, computed in OnLoad and reused by
        /// LoadDayMode.
        /// </summary>
        protected DateTime selectedUtc;
        

        private string _owaFolderId;
        private string _mailbox;
        private string _untitledAppointment;

        /// <summary>
        /// An unset mode is Default (0), which OnLoad loads as a month.
        /// </summary>
        private ViewType mode;

        /// <summary>
        /// Resolved from the TimeZone string. It stays null until TimeZone is assigned, and every
        /// time conversion in this class branches on whether it is set.
        /// </summary>
        private TimeZoneInfo tz = null;
        protected TimeZoneInfo Tz
        {
            get
            {
                return this.tz;
            }
        }

        #region public properites

        public DateTime EndUtc
        {
            get { return _endUtc; }
            set { _endUtc = value; }
        }

        public DateTime StartUtc
        {
            get { return _startUtc; }
            set { _startUtc = value; }
        }

        /// <summary>
        /// Gets or sets the local date (no time part).
        /// </summary>
        /// <value>The selected date local.</value>
        public DateTime SelectedLocalDate
        {
            get { return selectedLocalDate; }
            set { selectedLocalDate = value; }
        }

        /// <summary>
        /// Gets the first selected day of the view (UTC)
        /// </summary>
        /// <value>The selected UTC date.</value>
        public DateTime SelectedUtc
        {
            get { return selectedUtc; }
        }

        public string OwaFolderId
        {
            get { return _owaFolderId; }
            set { _owaFolderId = value; }
        }

        public string Mailbox
        {
            get { return _mailbox; }
            set { _mailbox = value; }
        }

        public ViewType Mode
        {
            get
            {
                return mode;
            }
            set { mode = value; }
        }

        public string TimeZone
        {
            set 
            {
                // The backing field is assigned first because the lookup below reads it back
                // through the TimeZone getter. Swapping the two lines would resolve the previous
                // zone instead.
                this._timeZone = value;
                this.tz = TimeZoneManager.Instance.GetTimeZoneInfo(TimeZone);
            }
            get { return _timeZone; }
        }

        public string UntitledAppointment
        {
            get { return _untitledAppointment; }
            set { _untitledAppointment = value; }
        }

        public DayOfWeek? FirstDayOfWeek
        {
            get { return _firstDayOfWeek; }
            set { _firstDayOfWeek = value; }
        }

        public string TimeFormat
        {
            get { return _timeFormat; }
            set { _timeFormat = value; }
        }
        #endregion

        #region prepare view

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // With a time zone, the selected date is read as midnight in that zone. Without one,
            // ToUniversalTime treats a local or unspecified date as server local time.
            if (this.Tz != null)
            {
                //if selectedDate is local data then convert it to utc date
                selectedUtc = TimeZoneInfo.ConvertTimeZoneToUtc(SelectedLocalDate, this.Tz);
            }
            else
            {
                selectedUtc = SelectedLocalDate.ToUniversalTime();
            }

            // The range must be filled here, before any data binding, because ReadCalendarItems
            // reads StartUtc and EndUtc as they stand.
            switch (Mode)
            {
                case ViewType.Default:
                case ViewType.Month:
                    LoadMonthMode();
                    break;
                case ViewType.Day:
                    LoadDayMode();
                    break;
                case ViewType.WorkWeek:
                    LoadWorkWeekMode();
                    break;
                case ViewType.Week:
                case ViewType.Week1Column:
                case ViewType.Week2Column:
                            LoadWeekMode();
                    break;
                default:
                    // Reached only for a value outside the enum, such as a cast integer.
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Week grid: steps back from the selected date to FirstDayOfWeek (Sunday when null),
        /// converts that local midnight to UTC and spans seven days. Example: a Wednesday selection
        /// with Monday as first day starts the range two days earlier.
        /// </summary>
        protected virtual void LoadWeekMode()
        {
                StartUtc = TimeZoneInfo.ConvertTimeZoneToUtc(GetFirstDayOfWeekDate(SelectedLocalDate, FirstDayOfWeek), this.Tz);
                EndUtc = StartUtc.AddDays(7);
        }

        /// <summary>
        /// The work week always anchors on Monday, whatever FirstDayOfWeek is, and covers five days
        /// from Monday to Friday. A Sunday selection steps back six days to the Monday before it.
        /// </summary>
        protected virtual void LoadWorkWeekMode()
        {
            StartUtc = TimeZoneInfo.ConvertTimeZoneToUtc(GetFirstDayOfWeekDate(SelectedLocalDate, DayOfWeek.Monday), this.Tz);
            EndUtc = StartUtc.AddDays(5);
        }

        /// <summary>
        /// Reuses selectedUtc from OnLoad, so it must not run before that computation. The window
        /// is the 24 hours that follow.
        /// </summary>
        protected virtual void LoadDayMode()
        {
            StartUtc = selectedUtc;
            EndUtc = StartUtc.AddDays(1);
        }

        /// <summary>
        /// Month grid of six weeks (42 days). It starts at the week start on or before the first of
        /// the selected month, which always covers the whole month, since at most 6 leading days
        /// plus 31 is under 42. Example: a month that begins on a Thursday, with Sunday as first
        /// day, starts the grid four days before the first.
        /// </summary>
        protected virtual void LoadMonthMode()
        {
            StartUtc = TimeZoneInfo.ConvertTimeZoneToUtc(GetFirstDayOfWeekDate(new DateTime(SelectedLocalDate.Year, SelectedLocalDate.Month, 1), FirstDayOfWeek), this.Tz);
            EndUtc = StartUtc.AddDays(42);
        }

        #endregion

        /// <summary>
        /// Maps the mode to a localized label. Default, Week1Column and Week2Column have no case
        /// and return an empty string.
        /// </summary>
        public string GetViewName()
        {
            var result = string.Empty;

            switch (this.Mode)
            {
                case ViewType.Day:
                    result = Manager.ViewLabelDay;
                    break;
                case ViewType.Week:
                    result = Manager.ViewLabelWeek;
                    break;
                case ViewType.WorkWeek:
                    result = Manager.ViewLabelWorkWeek;
                    break;
                case ViewType.Month:
                    result = Manager.ViewLabelMonth;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Fetches categories for existing appointments and writes them into result as ";"-joined
        /// text. ids and result must hold the same items in the same order, because each response
        /// message is matched to result by its position n, and the request array is sized from
        /// result.Count. Returns false if any message is missing or unsuccessful or if anything
        /// throws. Categories already written stay in place.
        /// </summary>
        protected bool GetItemCategories(EWSDataProvider provider,
                        List<ItemIdType> ids,
                        List<Appointment> result)
        {
            bool returnValue = true;

            var request = new GetItemType();
            request.ItemIds = new ItemIdType[result.Count];
            var i = 0;
            foreach (var itemId in ids)
            {	
                request.ItemIds[i++] = itemId;
            }

            request.ItemShape = new ItemResponseShapeType();
            // IdOnly plus the single categories path limits the response to ids and categories.
            request.ItemShape.BaseShape = DefaultShapeNamesType.IdOnly;
            var path = new PathToUnindexedFieldType();
            path.FieldURI = UnindexedFieldURIType.itemCategories;
            request.ItemShape.AdditionalProperties = new BasePathToElementType[] {
                path
            };

            try
            {
                var response = provider.ServiceBinding.GetItem(request);

                int n = 0;
                foreach (var responseMessage in response.ResponseMessages.Items)
                {
                    var itemResultMessage = responseMessage as ItemInfoResponseMessageType;
                    // Failed entries still advance n, so later responses stay aligned with their
                    // appointments.
                    if (itemResultMessage == null)
                    {
                        returnValue = false;
                        n++;
                        continue;
                    }

                    if (itemResultMessage.ResponseClass != ResponseClassType.Success)
                    {
                        returnValue = false;
                        n++;
                        continue;
                    }

                    ArrayOfRealItemsType items = itemResultMessage.Items;
                    
                    if (items != null &&
                        items.Items != null)
                    {
                        // Only the first item of each message is read, matching one item per
                        // requested id.
                        var item = items.Items[0];
                        if (item.Categories != null)
                        {
                            // Guards against misaligned results. The exception is caught below and
                            // becomes a false return, and appointments from this point on get no
                            // categories.
                            if (item.ItemId.Id != result[n].Id)
                            {
                                throw (new Exception("Unable to match categories"));
                            }
                            // Example: categories Red and Work become "Red;Work".
                            result[n].Categories = string.Join(";", item.Categories);
                        }
                    }
                    
                    n++;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the mismatch above and service errors, is reported only
                // as false.
                returnValue = false;
            }

            return returnValue;
        }

        /// <summary>
        /// Reads the appointments for the current StartUtc/EndUtc window, so it belongs after
        /// OnLoad. The service address comes from settings or from the local server address. When
        /// user impersonation is configured, the query runs as the request's Windows identity.
        /// </summary>
        protected List<Appointment> BindToData(bool retrieveBody)
        {
            LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.BindToData", string.Format("method start, retrieveBody: {0}", retrieveBody));

            List<Appointment> result = null;
        
            var url = string.Empty;
            if (!string.IsNullOrEmpty(EWSDataProviderSettings.Settings.Url))
                url = EWSDataProviderSettings.Settings.Url;
            else
            {
                // Without a configured URL, the service is reached on this same server through the
                // address the request arrived on.
                var ipOrHost = this.Request.ServerVariables["LOCAL_ADDR"];
                // A value with colons and no dots is taken as IPv6 and wrapped in brackets, which
                // URLs require for such hosts. An IPv4 address passes through unchanged.
                if (!string.IsNullOrEmpty(ipOrHost) &&
                    ipOrHost.IndexOf(".") == -1 &&
                    ipOrHost.IndexOf(":") != -1)
                {
                    // Seems IPv6
                    ipOrHost = string.Format("[{0}]", ipOrHost);
                    Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.BindToData", string.Format("IP v6 address: {0}", ipOrHost));
                }
                // The scheme follows the incoming request: https when the page came over a secure
                // connection, http otherwise.
                url = string.Format("http{0}://{1}/EWS/exchange.asmx", (Request.IsSecureConnection) ? "s" : "", ipOrHost);
            }
            Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.BindToData", string.Format("ews url: {0}", url));

            var provider = new EWSDataProvider(EWSDataProviderSettings.Settings.Version,
                                               EWSDataProviderSettings.Settings.ConnectionType,
                                               url,
                                               "",
                                               EWSDataProviderSettings.Settings.Username,
                                               EWSDataProviderSettings.Settings.Password,
                                               EWSDataProviderSettings.Settings.UserDomain);

            // use user impersonation?
            if (EWSDataProviderSettings.Settings.ConnectionType == ConnectionType.UserImpersonation)
            {
                WindowsImpersonationContext imp = null;
                // Requires a Windows identity on the current request. Any other identity type
                // fails this cast before the try block below, so that failure is not wrapped.
                var id = (System.Security.Principal.WindowsIdentity)System.Web.HttpContext.Current.User.Identity;

                Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.BindToData", string.Format("IMPERSONATE user: {0}", id.Name));

                try
                {
                    // Everything inside the try runs under the impersonated account, including the
                    // service call.
                    imp = id.Impersonate();

                    // use impersonation via sid in user is allowed in webservice
                    var sid = Request.Headers["X-OWA-ProxySid"];
                    if (!string.IsNullOrEmpty(sid))
                    {
                        Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.BindToData", string.Format("IMPERSONATE sid: {0}", sid));

                        provider.ServiceBinding.ExchangeImpersonation = new ExchangeImpersonationType();
                        provider.ServiceBinding.ExchangeImpersonation.ConnectingSID = new ConnectingSIDType();
                        provider.ServiceBinding.ExchangeImpersonation.ConnectingSID.SID = sid;
                    }

                    result = ReadCalendarItems(provider, retrieveBody);
                }
                catch (MwException)
                {
                    throw;//just through
                }
                catch (Exception ex)
                {
                    throw new MwException("Impersonation failed", ex);
                }
                finally
                {
                    // Reverting in finally restores the thread's identity whether the read
                    // succeeds or throws.
                    if (imp != null)
                    {
                        imp.Undo();
                        imp.Dispose();
                    }
                }
            }
            else
            {
                Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.BindToData", string.Format("Connection Type: {0}", EWSDataProviderSettings.Settings.ConnectionType.ToString()));
                
                result = ReadCalendarItems(provider, retrieveBody);
            }

            // result is not null here, since ReadCalendarItems either returns a list or throws.
            Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.BindToData", string.Format("method end, data count: {0}", result.Count));

            return result;
        }

        /// <summary>
        /// Overload that leaves out the body property.
        /// </summary>
        protected List<Appointment> ReadCalendarItems(EWSDataProvider provider)
        {
            return ReadCalendarItems(provider, false);
        }

        /// <summary>
        /// Runs one FindItem calendar query over StartUtc to EndUtc and maps each returned calendar
        /// item to an Appointment. Folder choice, the body request and id conversion all go through
        /// provider, and failures surface as MwEWSFailedException.
        /// </summary>
        protected List<Appointment> ReadCalendarItems(EWSDataProvider provider,
                                                      bool includingBody)
        {
            var result = new List<Appointment>();

            // Create the findItem request.
            var request = new FindItemType();
            // Supply the folder ID of the folder to be searched.
            // Create an array of one parent folder.
            
            // preffered - use OWA folder id
            if (!string.IsNullOrEmpty(OwaFolderId))
            {
                // The OWA folder id is converted from StoreId to EwsId format first. If the
                // conversion yields nothing, ParentFolderIds stays null and the default calendar
                // below is used instead.
                var folderIds = new FolderIdType[1];
                var resultIdsEWS = ConvertIdOwa2Ews(provider, new string[] { OwaFolderId }, Mailbox);
                if (resultIdsEWS.Length > 0 &&
                    !string.IsNullOrEmpty(resultIdsEWS[0]))
                {
                    folderIds[0] = new FolderIdType();
                    folderIds[0].Id = resultIdsEWS[0];
                    request.ParentFolderIds = folderIds;
                }                
            }

            // second, use distinguished folder
            if (request.ParentFolderIds == null)
            {
                // This is the fallback, and the only path when OwaFolderId is empty. It uses the
                // well-known calendar folder, in Mailbox when one is given.
                var folderIds = new DistinguishedFolderIdType[1];
                folderIds[0] = new DistinguishedFolderIdType();
                folderIds[0].Id = DistinguishedFolderIdNameType.calendar;
                // if mailbox is given then it is a shared folder on the exchange server
                if (!string.IsNullOrEmpty(Mailbox))
                {
                    folderIds[0].Mailbox = new EmailAddressType();
                    folderIds[0].Mailbox.EmailAddress = Mailbox;
                }
                request.ParentFolderIds = folderIds;
            }

            #region properties
            //properties                    
            // description of response
            var shape = new ItemResponseShapeType();
            // return items with all properties
            shape.BaseShape = DefaultShapeNamesType.AllProperties;
            request.ItemShape = shape;
            #endregion

            if (includingBody)
            {
                // Requests one extended MAPI string property alongside all properties. Its first
                // value becomes appointment.Body further down.
                var path = new PathToExtendedFieldType();
                path.PropertyTag = "0x1000";
                path.PropertyType = MapiPropertyTypeType.String;
                request.ItemShape.AdditionalProperties = new BasePathToElementType[] { path };
            }

            // Shallow traversal returns only items directly in the chosen folder.
            request.Traversal = ItemQueryTraversalType.Shallow;

            // The calendar view bounds the query to the StartUtc to EndUtc window, both in UTC.
            var calendarView = new CalendarViewType();
            calendarView.StartDate = StartUtc;
            calendarView.EndDate = EndUtc;
            request.Item = calendarView;
            // Exchange handles the request and returns the appointments for the set calendar view.
            FindItemResponseType response = null;
            FindItemResponseMessageType responseMessage = null;
            try
            {
                LogUtil.LogXmlSerializedObject(LoggingLevel.Debug, "ReadCalendarItems", request);
                response = provider.ServiceBinding.FindItem(request);
                // Only the first response message is read, since the request names a single
                // folder. Any failure here, including a null response, is rethrown with the
                // original as inner exception.
                responseMessage = (FindItemResponseMessageType)response.ResponseMessages.Items[0];
            }
            catch (Exception ex)
            {
                LogUtil.LogXmlSerializedObject(LoggingLevel.Debug, "ReadCalendarItems", response);
                
                throw new MwEWSFailedException(ex.Message, ex);
            }

            // A null first message passes the cast above without error, so it is checked
            // separately.
            if (responseMessage == null)
            {
                LogUtil.LogXmlSerializedObject(LoggingLevel.Debug, "ReadCalendarItems", response);
                throw new MwEWSFailedException("Response is null");
            }
            // A non-success reply throws with the server's message text.
            if (responseMessage.ResponseClass != ResponseClassType.Success)
            {
                LogUtil.LogXmlSerializedObject(LoggingLevel.Debug, "ReadCalendarItems", response);
                throw new MwEWSFailedException(responseMessage.MessageText);
            }

            Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ReadCalendarItems", "valid response - start parsing");

            // Collect the array of items.
            try
            {
                // A failed cast or a missing RootFolder throws inside this try and becomes
                // MwEWSFailedException.
                var calFolder = (ArrayOfRealItemsType)responseMessage.RootFolder.Item;

                if (calFolder.Items != null)
                {
                    // Handle multiple items.
                    foreach (CalendarItemType calItem in calFolder.Items)
                    {
                        // skip "all day" multi day appointments if the last day of it 
                        // equals the first day of the requested date interval
                        if (calItem.IsAllDayEventSpecified &&
                            calItem.IsAllDayEvent &&
                            calItem.End == StartUtc)
                            continue;

                        // Conversion runs only after the all-day check above, so that check
                        // compares UTC with UTC. Start and End are overwritten in place with local
                        // times. Without a time zone they stay in UTC.
                        if (this.Tz != null)
                        {
                            //convert utc time to user specific time
                            Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ReadCalendarItems", string.Format("convert date start: {0} to time zone: {1}", calItem.Start, this.Tz.DisplayName));
                            calItem.Start = TimeZoneInfo.ConvertUtcToTimeZone(calItem.Start, this.Tz);
                            Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ReadCalendarItems", string.Format("convert date end: {0} to time zone: {1}", calItem.End, this.Tz.DisplayName));
                            calItem.End = TimeZoneInfo.ConvertUtcToTimeZone(calItem.End, this.Tz);
                        }

                        var appointment = new Appointment();

                        // Items without an id get "0". After the loop, each id is replaced by its
                        // conversion result, or by an empty string if the conversion fails.
                        if (calItem.ItemId != null &&
                            calItem.ItemId.Id != null)
                            appointment.Id = calItem.ItemId.Id;
                        else
                            appointment.Id = "0";

                        appointment.Start = calItem.Start;
                        appointment.End = calItem.End;
                        appointment.Subject = calItem.Subject;
                        appointment.Location = calItem.Location;
                        // Any item type other than the three recurring kinds, including an unset
                        // value, is labelled Single.
                        switch (calItem.CalendarItemType1)
                        {
                            case CalendarItemTypeType.Exception:
                                appointment.RecurrenceType = "Exception";
                                break;

                            case CalendarItemTypeType.Occurrence:
                                appointment.RecurrenceType = "Occurrence";
                                break;

                            case CalendarItemTypeType.RecurringMaster:
                                appointment.RecurrenceType = "RecurringMaster";
                                break;

                            default:
                                appointment.RecurrenceType = "Single";
                                break;
                        }

                        // When Exchange omits the free/busy status, the appointment is shown as
                        // Busy.
                        appointment.Status = calItem.LegacyFreeBusyStatusSpecified
                                                ? calItem.LegacyFreeBusyStatus.ToString()
                                                : "Busy";
                        // Unspecified flags default to false. Isprivate is true only when
                        // sensitivity is present and is exactly Private.
                        appointment.Isallday = calItem.IsAllDayEventSpecified ? calItem.IsAllDayEvent : false;
                        appointment.Isprivate = (calItem.SensitivitySpecified && SensitivityChoicesType.Private == calItem.Sensitivity);
                        appointment.IsMeeting = calItem.IsMeetingSpecified ? calItem.IsMeeting : false;
                        appointment.IsRecurring = calItem.IsRecurringSpecified ? calItem.IsRecurring : false;
                        appointment.HasAttachments = calItem.HasAttachmentsSpecified
                                                         ? calItem.HasAttachments
                                                         : false;
                        // Organizer is never null: a missing mailbox or name gives an empty
                        // string.
                        if (calItem.Organizer != null &&
                            calItem.Organizer.Item != null)
                        {
                            appointment.Organizer = (calItem.Organizer.Item.Name != null) ? calItem.Organizer.Item.Name : "";
                        }
                        else
                        {
                            appointment.Organizer = "";
                        }

                        // The extended property is present only when includingBody added it to the
                        // request, and only its first value is used.
                        if (calItem.ExtendedProperty != null)
                        {
                            Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ReadCalendarItems", "read extended property");

                            appointment.Body = calItem.ExtendedProperty[0].Item.ToString();
                        }

                        result.Add(appointment);
                    }

                    // Store ids are restored in a single ConvertId call. The arrays are parallel,
                    // so newIds[i] belongs to result[i].
                    if (result.Count > 0)
                    {
                        // convert id's
                        Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ReadCalendarItems", "convert ids");

                        string[] ids = new string[result.Count];
                        for (int i = 0; i < result.Count; i++)
                        {
                            ids[i] = result[i].Id;
                        }
                        string[] newIds = ConvertIdEws2Owa(provider, ids, Mailbox);
                        // newIds has the same length as ids, because ConvertId sizes its result
                        // from the input length.
                        for (int i = 0; i < newIds.Length; i++)
                        {
                            result[i].Id = (newIds[i] != null) ? newIds[i] : "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse or id conversion failure aborts the whole read, and no partial list is
                // returned.
                throw new MwEWSFailedException(ex.Message, ex);
            }
            
            Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ReadCalendarItems", "method ended");

            return result;
        }

        /// <summary>
        /// Converts from StoreId to EwsId format. ReadCalendarItems uses it on OwaFolderId.
        /// </summary>
        public string[] ConvertIdOwa2Ews(EWSDataProvider provider,
                                         string[] ids,
                                         string mailbox)
        {
            Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertIdOwa2Ews", "method start");

            return this.ConvertId(provider, ids, mailbox, IdFormatType.StoreId, IdFormatType.EwsId); 
        }

        /// <summary>
        /// Converts in the reverse direction, from EwsId to StoreId. It is applied to appointment
        /// ids before they are returned.
        /// </summary>
        public string[] ConvertIdEws2Owa(EWSDataProvider provider,
                                         string[] ids,
                                         string mailbox)
        {
            Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertIdEws2Owa", "method start");

            return this.ConvertId(provider, ids, mailbox, IdFormatType.EwsId, IdFormatType.StoreId);
        }

        /// <summary>
        /// Sends one ConvertId request for all ids and returns an array of the same length and
        /// order, with null where an entry failed.
        /// </summary>
        private string[] ConvertId(EWSDataProvider provider,
                                    string[] ids,
                                    string mailbox,
                                    IdFormatType formatSrc,
                                    IdFormatType formatDst
                                     )
        {
            Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertId", "method start");

            var result = new string[ids.Length];

            var request = new Sellalin.Exchange.Data.ews.ConvertIdType();

            request.DestinationFormat = formatDst;
            
            var alternateIds = new AlternateIdType[ids.Length];
            for (var i = 0; i < ids.Length; i++)
            {
                alternateIds[i] = new AlternateIdType();
                alternateIds[i].Id = ids[i];
                alternateIds[i].Format = formatSrc;
                // mailbox given if different owa mailbox
                if (!string.IsNullOrEmpty(mailbox))
                {
                    // When a mailbox is given, it is set on every source id alike.
                    alternateIds[i].Mailbox = mailbox;
                }
            }
            request.SourceIds = alternateIds;

            try
            {
                LogUtil.LogXmlSerializedObject(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertId", request);
                Sellalin.Exchange.Data.ews.ConvertIdResponseType response = provider.ServiceBinding.ConvertId(request);

                LogUtil.LogXmlSerializedObject(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertId", response);

                var responseMessages = response.ResponseMessages;
                var responses = responseMessages.Items;

                Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertId", "Check each response");
                // Response i answers source id i. If fewer responses come back, the remaining
                // result entries stay null.
                for (var i = 0; i < responses.Length; i++)
                {
                    Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertId", string.Format("Check response idx: {0}", i));
                    var itemResultMessage = responses[i] as ConvertIdResponseMessageType;
                    if (itemResultMessage == null)
                    {
                        Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertId", string.Format("Error!: Response is null", i));
                        // Missing entries, errors and any other non-success class all yield null.
                        // ReadCalendarItems turns such a null into an empty id.
                        result[i] = null;
                    }
                    else if (itemResultMessage.ResponseClass == ResponseClassType.Success)
                    {
                        var alternateId = itemResultMessage.AlternateId as AlternateIdType;
                        result[i] = alternateId.Id;

                        Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertId", string.Format("success: Converted to owa - Identifier: {0}\r\nMailbox: {1}", alternateId.Id, mailbox));
                    }
                    else if (itemResultMessage.ResponseClass == ResponseClassType.Error)
                    {
                        Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertId", string.Format("Error!: {0}", itemResultMessage.ResponseCode));
                        result[i] = null;
                    }
                    else
                    {
                        Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertId", string.Format("Error!: {0}", itemResultMessage.ResponseCode));
                        result[i] = null;
                    }
                }
            }
            catch (MwException)
            {
                throw;//just through
            }
            catch (Exception ex)
            {
                throw new MwEWSFailedException(ex.Message, ex);
            }

            Sellalin.Shared.Utils.LogUtil.Log(LoggingLevel.Debug, "MwCalendarViewBaseControl.ConvertId", "method end");
            return result;
        }

        /// <summary>
        /// Walks back one day at a time until the weekday matches, at most six steps, keeping the
        /// time of day. A null target means Sunday. Example: a Friday with Monday as target returns
        /// the Monday four days earlier, and a date already on the target is returned unchanged.
        /// </summary>
        protected DateTime GetFirstDayOfWeekDate(DateTime start, DayOfWeek? dayOfWeek)
        {
            if (!dayOfWeek.HasValue)
            {
                dayOfWeek = DayOfWeek.Sunday;
            }

            while (start.DayOfWeek != dayOfWeek)
            {
                start=start.AddDays(-1);
            }
            return start;
        }
    }
}
