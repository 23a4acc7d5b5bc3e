/*
 * Holds the values a calendar print header shows: view name, the user's full name, selected date,
 * date format and a stylesheet path. Its host sets them and reads them back through plain
 * properties, nothing here is computed, and Page_Load does no work.
 */
using System;

namespace Sellalin.Exchange.Web.UI.Print
{
    public class MwCalendarPrintHeader : System.Web.UI.UserControl
    {
        private string viewName;
        private string userFullName;
        /// <summary>
        /// The default is the long date pattern of the culture current on the thread when the
        /// instance is created, so unless DateFormat is assigned the header follows that culture.
        /// </summary>
        private string dateFormat = System.Globalization.DateTimeFormatInfo.CurrentInfo.LongDatePattern;
        private DateTime selectedDate;
        private string cssPath;

        public string ViewName
        {
            get
            {
                return viewName;
            }
            set
            {
                viewName = value;
            }
        }
        public string UserFullName
        {
            get
            {
                return userFullName;
            }
            set
            {
                userFullName = value;
            }
        }

        public DateTime SelectedDate
        {
            get 
            {
                return selectedDate;
            }
            set
            {
                selectedDate = value;
            }
        }
        public string DateFormat
        {
            get
            {
                return dateFormat;
            }
            set
            {
                dateFormat = value;
            }
        }
        public string CssPath
        {
            get
            {
                return cssPath;
            }
            set
            {
                cssPath = value;
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
