<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.FormViewRenderer" %>
<html>
<body>
<script type="text/javascript"><%= IncludeDefinitions() %></script>
</body>
</html>
