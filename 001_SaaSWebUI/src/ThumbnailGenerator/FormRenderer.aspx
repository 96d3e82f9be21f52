<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.FormRenderer" %>
<html>
<body>
</body>
</html>
