<%@ Page Language="C#" Inherits="SaaS.WebUI.SaaSIntro" %>
<html>
<body>
<iframe id="introFrame" src="<%= GetServerURL() + "SaaSIntroInner.aspx" %>"></iframe>
</body>
</html>
