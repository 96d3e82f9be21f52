<%@ Page Language="C#" Inherits="SaaS.WebUI.SaaSIntro" %>
<html>
<body>
</body>
</html>
