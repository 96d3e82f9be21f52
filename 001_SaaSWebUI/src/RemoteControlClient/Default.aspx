<%@ Page Language="C#" Inherits="SaaS.WebUI.RemoteControlClient.Default" %>
<html>
<body>
</body>
</html>
