<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.GridRenderer" %>
<html>
<body>
</body>
</html>
