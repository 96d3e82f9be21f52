<%@ Page Language="C#" Inherits="Tests" %>
<html>
<head runat="server"></head>
<body>
</body>
</html>
