<%@ Page Language="C#" Inherits="Sellalin.Exchange.Web.UI.Print.MwCalendarPrintWebForm" %>
<%@ Register TagPrefix="mw" TagName="PrintHeader" Src="MwCalendarPrintHeader.ascx" %>
<%@ Register TagPrefix="mw" TagName="PrintView" Src="MwCalendarPrintWebControl.ascx" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server">
  <title>Calendar print</title>
  <style type="text/css">
    body { font-family: Verdana, Arial; font-size: 9pt; background: #fff; }
    a { color: #000; text-decoration: none; }
    .mwPrnHdr td { font-weight: bold; border-bottom: 2px solid #000; padding: 4px; }
    .mwDV td, .mwWV td, .mwMVCal td { border: 1px solid #999; vertical-align: top; }
    .mwDVDayHdr, .mwWVDayHdr { font-weight: bold; background: #eee; white-space: nowrap; }
    .mwDVTime { width: 50px; text-align: right; white-space: nowrap; }
    .mwDVSlot { height: 20px; }
    .mwDVItem, .mwDVAd { background: #dde8f8; }
    .mwDVCell { overflow: hidden; }
    .mwDVEvt, .mwDVEvtAd, .mwWVEvt, .mwMVEvt { width: 100%; }
    .mwDVEvtFree { width: 5px; background: #fff; border: 1px solid #000 !important; }
    .mwDVEvtTnt { width: 5px; background: #9ac; }
    .mwDVEvtOof { width: 5px; background: #639; }
    .mwMVCal { border-collapse: collapse; }
    .mwMVCal td { height: 80px; }
    .mwMVEvt td, .mwWVEvt td { height: auto; }
  </style>
</head>
<body>
  <form id="form1" runat="server">
    <mw:PrintHeader ID="MwCalendarPrintHeader1" runat="server" />
    <mw:PrintView ID="mwCalendarView" runat="server" />
  </form>
</body>
</html>
