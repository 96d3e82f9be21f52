<%@ Page Language="C#" Inherits="SaaS.WebUI.Login" %>
<html>
<body>
<iframe id="loginFrame" src="<%= GetServerURL() + GetInnerPageURL() %>"></iframe>
<p id="prgFooterMsg" runat="server"></p>
<p id="prgCopyright" runat="server"></p>
<a id="lnkPolicy" runat="server"></a>
<a id="lnkTerms" runat="server"></a>
</body>
</html>
