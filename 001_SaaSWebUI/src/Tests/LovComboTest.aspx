<%@ Page Language="C#" Inherits="SaaS.WebUI.Tests.LovComboTest" %>
<html>
<body>
</body>
</html>
