<%@ Page Language="C#" Inherits="SaaS.WebUI.ErrorHandler" %>
<html>
<body>
<form id="form1" runat="server">
</form>
</body>
</html>
