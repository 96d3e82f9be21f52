<%@ Page Language="C#" Inherits="SaaS.WebUI.Maintenance.UpgradeError" %>
<html>
<body>
<form id="form1" runat="server">
</form>
</body>
</html>
