<%@ Page Language="C#" Inherits="SaaS.WebUI.Tests.CurrencyClientTest" %>
<html>
<body>
</body>
</html>
