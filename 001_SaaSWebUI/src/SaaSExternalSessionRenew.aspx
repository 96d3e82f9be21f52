<%@ Page Language="C#" Inherits="SaaS.WebUI.SaaSExternalSessionRenew" %>
<html>
<body>
<form id="form1" runat="server">
	<asp:Button ID="btnRenew" runat="server" />
	<asp:Label ID="lblFailed" runat="server" />
	<asp:Label ID="lblSuccess" runat="server" />
</form>
</body>
</html>
