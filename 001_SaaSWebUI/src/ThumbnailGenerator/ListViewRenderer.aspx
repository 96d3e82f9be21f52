<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.ListViewRenderer" %>
<html>
<body>
</body>
</html>
