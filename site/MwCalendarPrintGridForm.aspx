<%@ Page Language="C#" Inherits="Sellalin.Exchange.Web.UI.Print.MwCalendarPrintGridForm" %>
<%@ Register TagPrefix="mw" TagName="PrintHeader" Src="MwCalendarPrintHeader.ascx" %>
<%@ Register TagPrefix="mw" TagName="PrintGrid" Src="MwCalendarPrintGridControl.ascx" %>
<!DOCTYPE html>
<html>
<head>
  <title>Calendar print</title>
  <style type="text/css">
    body { font-family: Verdana, Arial; font-size: 10pt; }
    .mwPrnHdr td { font-weight: bold; border-bottom: 2px solid #000; padding: 4px; }
    .mwGrid { border-collapse: collapse; width: 100%; }
    .mwGrid td { border-bottom: 1px solid #ccc; padding: 3px; vertical-align: top; }
    .mwGridDay td { font-weight: bold; background: #eee; }
    .mwAPropLbl { font-weight: bold; padding-right: 4px; }
  </style>
</head>
<body>
  <form id="form1" runat="server">
    <mw:PrintHeader ID="MwCalendarPrintHeader1" runat="server" />
    <mw:PrintGrid ID="MwCalendarPrintGridControl1" runat="server" />
  </form>
</body>
</html>
