<%@ Page Language="C#" Inherits="SaaS.WebUI.SaaSIntroInner" %>
<html>
<body>
<form id="form1" runat="server">
	<asp:ScriptManager ID="ScriptManager1" runat="server" />
	<asp:UpdatePanel ID="UpdatePanel1" runat="server">
		<ContentTemplate>
			<asp:HiddenField ID="RoleSelectedIdx" runat="server" />
			<asp:HiddenField ID="ClientTimeOffset" runat="server" />
			<asp:HiddenField ID="hdnSessionKey" runat="server" />
		</ContentTemplate>
	</asp:UpdatePanel>
</form>
</body>
</html>
