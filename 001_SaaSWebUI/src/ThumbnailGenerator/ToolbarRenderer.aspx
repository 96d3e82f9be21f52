<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.ToolbarRenderer" %>
<html>
<body>
<script type="text/javascript"><%= IncludeDefinitions() %></script>
</body>
</html>
