<%@ Page Language="C#" Inherits="Sellalin.Exchange.Web.UI.Print.MwCalendarPrintError" %>
<!DOCTYPE html>
<html>
<head><title>Calendar print</title></head>
<body style="font-family:Verdana,Arial">
  <form id="form1" runat="server">
    <p><strong><asp:Label ID="lblError" runat="server" /></strong></p>
    <p><asp:Label ID="lblErrorDetail" runat="server" /></p>
  </form>
</body>
</html>
