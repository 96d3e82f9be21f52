<%@ Page Language="C#" Inherits="SaaS.WebUI.SaaSLogin" %>
<html>
<body>
<form id="form1" runat="server">
	<asp:ScriptManager ID="ScriptManager1" runat="server" />
	<asp:UpdatePanel ID="UpdatePanel1" runat="server">
		<ContentTemplate>
			<asp:HiddenField ID="SelectedRoleId" runat="server" />
			<asp:HiddenField ID="ClientTimeOffset" runat="server" />
			<asp:HiddenField ID="HiddenBackground" runat="server" />
			<asp:HiddenField ID="HiddenFontColor" runat="server" />
			<asp:HiddenField ID="TimezoneName" runat="server" />
			<asp:HiddenField ID="HiddenFontFamily" runat="server" />
			<asp:HiddenField ID="HiddenFontPX" runat="server" />
			<asp:HiddenField ID="HiddenUserSuppliedFromUrl" runat="server" />
			<asp:HiddenField ID="hdnSessionKey" runat="server" />
			<asp:Panel ID="wrapperPanel" runat="server" />
			<div id="errorMessage"><%: ErrorMessage %></div>
			<span id="userNameLbl" runat="server"></span>
			<asp:TextBox ID="userNameTxt" runat="server" />
			<span id="orLbl" runat="server"></span>
			<span id="emailLbl" runat="server"></span>
			<asp:TextBox ID="emailTxt" runat="server" />
			<span id="tempPwdLbl" runat="server"></span>
			<asp:TextBox ID="tempPwdText" runat="server" />
			<span id="oldPwdLbl" runat="server"></span>
			<asp:TextBox ID="oldPwdText" runat="server" />
			<span id="newPwdLbl" runat="server"></span>
			<asp:TextBox ID="newPwdText" runat="server" />
			<span id="pwdLbl" runat="server"></span>
			<asp:TextBox ID="pwdTxt" runat="server" />
			<span id="confirmPwdLbl" runat="server"></span>
			<asp:TextBox ID="ConfrimPwdTxt" runat="server" />
			<span id="applicationIdLbl" runat="server"></span>
			<asp:DropDownList ID="applicationListCmb" runat="server" />
			<asp:Button ID="SaaSLoginBtn" runat="server" OnClick="SaaSLoginBtn_Click" />
			<asp:Panel ID="ExternalProvidersPanel" runat="server" />
			<asp:LinkButton ID="lnkForget" runat="server" OnClick="lnkForget_Click" />
			<asp:Repeater ID="RoleGrid" runat="server" />
			<asp:Button ID="SaaSContinueBtn" runat="server" OnClick="SaaSContinueBtn_Click" />
			<asp:Button ID="SaaSSubmitBtn" runat="server" OnClick="SaaSSubmitBtn_Click" />
			<asp:LinkButton ID="lnkBack" runat="server" OnClick="lnkBack_Click" />
			<asp:Button ID="SaaSChangeForgottenPassword" runat="server" OnClick="SaaSChangeForgottenPassword_Click" />
			<asp:Button ID="SaaSChangeExpiredPassword" runat="server" OnClick="SaaSChangeExpiredPassword_Click" />
			<asp:HiddenField ID="hfShowMsgAndReload" runat="server" />
		</ContentTemplate>
	</asp:UpdatePanel>
</form>
</body>
</html>
