<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.MobileFormRenderer" %>
<html>
<head id="Head1" runat="server"></head>
<body>
</body>
</html>
