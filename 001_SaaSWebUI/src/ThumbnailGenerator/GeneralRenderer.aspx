<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.GeneralRenderer" %>
<html>
<body>
</body>
</html>
