<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.FormViewRenderer" %>
<html>
<body>
</body>
</html>
