<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.Manager" %>
<html>
<body>
<p id="version"><%: Version() %></p>
</body>
</html>
