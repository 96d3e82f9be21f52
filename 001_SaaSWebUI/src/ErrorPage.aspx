<%@ Page Language="C#" Inherits="SaaS.WebUI.LicenseError" %>
<html>
<body>
</body>
</html>
