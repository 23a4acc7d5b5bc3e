<%@ Control Language="C#" Inherits="Sellalin.Exchange.Web.UI.Print.MwCalendarPrintGridControl" %>
<%@ Register TagPrefix="sw" Namespace="Sellalin.Web.UI" Assembly="Sellalin" %>
<sw:GroupByRepeater ID="ScheduleListView" runat="server" Visible="false">
  <HeaderTemplate><table class="mwGrid"></HeaderTemplate>
  <GroupTemplate>
    <tr class="mwGridDay"><td colspan="3"><%# DisplayDateWithFullDayName(Eval("StartPortion")) %></td></tr>
  </GroupTemplate>
  <ItemTemplate>
    <tr>
      <td class="mwGridTime"><%# Eval("StartPortion", "{0:" + TimeFormat + "}") %> - <%# Eval("EndPortion", "{0:" + TimeFormat + "}") %></td>
      <td class="mwGridSubj"><%# HttpUtility.HtmlEncode(Eval("Item.Subject")) %></td>
      <td class="mwGridLoc"><%# HttpUtility.HtmlEncode(Eval("Item.Location")) %></td>
    </tr>
  </ItemTemplate>
  <FooterTemplate></table></FooterTemplate>
</sw:GroupByRepeater>
<sw:GroupByRepeater ID="ScheduleDetailView" runat="server" Visible="false">
  <HeaderTemplate><table class="mwGrid"></HeaderTemplate>
  <GroupTemplate>
    <tr class="mwGridDay"><td colspan="2"><%# DisplayDateWithFullDayName(Eval("StartPortion")) %></td></tr>
  </GroupTemplate>
  <ItemTemplate>
    <tr>
      <td class="mwGridTime"><%# Eval("StartPortion", "{0:" + TimeFormat + "}") %> - <%# Eval("EndPortion", "{0:" + TimeFormat + "}") %></td>
      <td class="mwGridDetail">
        <div class="mwGridSubj"><b><%# HttpUtility.HtmlEncode(Eval("Item.Subject")) %></b></div>
        <div><%# DisplayWithLabel("Location", Eval("Item.Location")) %></div>
        <div><%# DisplayWithLabel("Organizer", Eval("Item.Organizer")) %></div>
        <div><%# DisplayWithLabel("Show time as", Eval("Item.Status")) %></div>
        <div><%# DisplayWithLabel("Recurrence", Eval("Item.RecurrenceType")) %></div>
        <div><%# DisplayWithLabel("Categories", Eval("Item.Categories")) %></div>
        <div><%# DisplayWithLabel("All day", (bool)Eval("Item.Isallday") ? "Yes" : null) %></div>
        <div><%# DisplayWithLabel("Private", (bool)Eval("Item.Isprivate") ? "Yes" : null) %></div>
        <div><%# DisplayWithLabel("Meeting", (bool)Eval("Item.IsMeeting") ? "Yes" : null) %></div>
        <div><%# DisplayWithLabel("Attachments", (bool)Eval("Item.HasAttachments") ? "Yes" : null) %></div>
        <div class="mwGridBody"><%# FormatNewLine(Eval("Item.Body")) %></div>
      </td>
    </tr>
  </ItemTemplate>
  <FooterTemplate></table></FooterTemplate>
</sw:GroupByRepeater>
