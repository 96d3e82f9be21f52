<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.TestPage" %>
<html>
<body>
<form id="form1" runat="server">
</form>
</body>
</html>
