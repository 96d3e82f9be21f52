<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.GeneralRenderer" %>
<html>
<body>
<script type="text/javascript"><%= IncludeDefinitions() %></script>
</body>
</html>
