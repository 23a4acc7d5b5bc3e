/*
 * Subclass adding no members, so it renders exactly like its base control.
 */
namespace Sellalin.Exchange.Web.UI.Print
{
    public class MwCalendarPrintWebControl : MwCalendarViewWebControl
    {
        public MwCalendarPrintWebControl(){}
    }
}
