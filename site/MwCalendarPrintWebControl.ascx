<%@ Control Language="C#" Inherits="Sellalin.Exchange.Web.UI.Print.MwCalendarPrintWebControl" %>
<%@ Register TagPrefix="sw" Namespace="Sellalin.Web.UI" Assembly="Sellalin" %>
<sw:ScheduleDayView ID="ScheduleDayView" runat="server" Visible="false" CssClass="mwDV" />
<sw:ScheduleWeekView ID="ScheduleWeekView1" runat="server" Visible="false" CssClass="mwWV" />
<sw:ScheduleWeek2ColumnView ID="ScheduleWeekView2" runat="server" Visible="false" CssClass="mwWV" />
<sw:ScheduleMonthView ID="ScheduleMonthView1" runat="server" Visible="false" CssClass="mwMV"
  Calendar-ShowTitle="false" Calendar-ShowNextPrevMonth="false" Calendar-SelectionMode="None" Calendar-CssClass="mwMVCal" />
