<%@ Page Language="C#" Inherits="SaaS.WebUI.ALP" %>
<html>
<head id="head1" runat="server"></head>
<body>
</body>
</html>
