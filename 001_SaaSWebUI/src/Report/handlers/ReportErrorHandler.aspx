<%@ Page Language="C#" Inherits="SaaS.WebUI.Report.handlers.ReportErrorHandler" %>
<html>
<body>
<form id="form1" runat="server">
</form>
</body>
</html>
