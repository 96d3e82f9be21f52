<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.FormRenderer" %>
<html>
<body>
<script type="text/javascript"><%= IncludeDefinitions() %></script>
</body>
</html>
