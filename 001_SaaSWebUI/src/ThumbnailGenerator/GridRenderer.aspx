<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.GridRenderer" %>
<html>
<body>
<script type="text/javascript"><%= IncludeDefinitions() %></script>
</body>
</html>
