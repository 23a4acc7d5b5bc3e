namespace Sellalin.Exchange.Web.UI.Print {
    
    
    public partial class MwCalendarPrintGridForm {
        
        /// <summary>
        /// form1 control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        
        /// <summary>
        /// MwCalendarPrintHeader1 control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::Sellalin.Exchange.Web.UI.Print.MwCalendarPrintHeader MwCalendarPrintHeader1;
        
        /// <summary>
        /// MwCalendarPrintGridControl1 control.
        /// </summary>
        /// <remarks>
        /// Auto-generated field.
        /// To modify move field declaration from designer file to code-behind file.
        /// </remarks>
        protected global::Sellalin.Exchange.Web.UI.Print.MwCalendarPrintGridControl MwCalendarPrintGridControl1;
    }
}
