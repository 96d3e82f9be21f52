<%@ Page Language="C#" Inherits="SaaS.WebUI.Maintenance.cache" %>
<html>
<body>
<form id="form1" runat="server">
	<asp:Label ID="PathLabel" runat="server" />
	<asp:Label ID="CurrentVersion" runat="server" />
	<asp:Label ID="VersionsLabel" runat="server" />
	<asp:Button ID="Button1" runat="server" />
</form>
</body>
</html>
