<%@ Page Language="C#" Inherits="SaaS.WebUI.Report.handlers.ReportViewer" %>
<html>
<head id="Head1" runat="server"></head>
<body>
<form id="RptForm" runat="server">
</form>
</body>
</html>
