<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.ToolbarRenderer" %>
<html>
<body>
</body>
</html>
