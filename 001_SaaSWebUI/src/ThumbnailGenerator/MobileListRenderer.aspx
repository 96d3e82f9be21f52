<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.MobileListRenderer" %>
<html>
<head id="Head1" runat="server"></head>
<body>
</body>
</html>
