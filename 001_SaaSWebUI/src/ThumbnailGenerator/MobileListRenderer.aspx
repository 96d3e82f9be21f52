<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.MobileListRenderer" %>
<html>
<head id="Head1" runat="server"></head>
<body>
<script type="text/javascript"><%= IncludeDefinitions() %></script>
</body>
</html>
