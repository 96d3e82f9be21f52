<%@ Page Language="C#" Inherits="SaaS.WebUI.Tests.ObjectMatchingEditorTest" %>
<html>
<body>
</body>
</html>
