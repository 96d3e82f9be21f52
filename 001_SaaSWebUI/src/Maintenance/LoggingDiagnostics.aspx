<%@ Page Language="C#" Inherits="SaaS.WebUI.Maintenance.LoggingDiagnostics" %>
<html>
<body>
<form id="form1" runat="server">
</form>
</body>
</html>
