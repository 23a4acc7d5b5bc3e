<%@ Control Language="C#" Inherits="Sellalin.Exchange.Web.UI.Print.MwCalendarPrintHeader" %>
<table class="mwPrnHdr" width="100%">
  <tr>
    <td class="mwPrnHdrView"><%= Server.HtmlEncode(ViewName) %></td>
    <td class="mwPrnHdrUser"><%= Server.HtmlEncode(UserFullName) %></td>
    <td class="mwPrnHdrDate" align="right"><%= Server.HtmlEncode(SelectedDate.ToString(DateFormat)) %></td>
  </tr>
</table>
