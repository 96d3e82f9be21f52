<%@ Page Language="C#" Inherits="SaaS.WebUI.ThumbnailGenerator.ListViewRenderer" %>
<html>
<body>
<script type="text/javascript"><%= IncludeDefinitions() %></script>
</body>
</html>
