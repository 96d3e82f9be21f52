<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.Manager" %>
<html>
<body>
</body>
</html>
