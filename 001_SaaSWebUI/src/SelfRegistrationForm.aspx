<%@ Page Language="C#" Inherits="SaaS.WebUI.SelfRegistrationForm" %>
<html>
<head id="Head1" runat="server"></head>
<body>
<form id="form1" runat="server">
	<asp:ScriptManager ID="ScriptManager1" runat="server" />
	<asp:UpdatePanel ID="UpdatePanel1" runat="server" OnPreRender="UpdatePanel1_PreRender">
		<ContentTemplate>
			<asp:Panel ID="wrapperPanel" runat="server" />
			<asp:Label ID="TitleLabel" runat="server" />
			<asp:Label ID="firstNameLabel" runat="server" />
			<asp:TextBox ID="firstNameTxt" runat="server" />
			<asp:RequiredFieldValidator ID="RequiredFirstNameValidator" runat="server" ControlToValidate="firstNameTxt" />
			<asp:Label ID="lastNameLabel" runat="server" />
			<asp:TextBox ID="lastNameTxt" runat="server" />
			<asp:RequiredFieldValidator ID="RequiredLastNameValidator" runat="server" ControlToValidate="lastNameTxt" />
			<asp:Label ID="middleNameLabel" runat="server" />
			<asp:TextBox ID="middleNameTxt" runat="server" />
			<asp:Label ID="loginIdLabel" runat="server" />
			<asp:TextBox ID="loginIdTxt" runat="server" />
			<asp:RequiredFieldValidator ID="RequiredLoginValidator" runat="server" ControlToValidate="loginIdTxt" />
			<asp:Label ID="primaryEmailLabel" runat="server" />
			<asp:TextBox ID="primaryEmailTxt" runat="server" />
			<asp:RequiredFieldValidator ID="RequiredEmailValidator1" runat="server" ControlToValidate="primaryEmailTxt" />
			<asp:RegularExpressionValidator ID="RegularExpressionValidator1" runat="server" ControlToValidate="primaryEmailTxt" ValidationExpression="\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*" />
			<asp:Label ID="primaryPhoneLabel" runat="server" />
			<asp:TextBox ID="primaryPhoneTxt" runat="server" />
			<asp:Label ID="addressLabel" runat="server" />
			<asp:TextBox ID="addressTxt" runat="server" />
			<asp:Label ID="cityLabel" runat="server" />
			<asp:TextBox ID="cityTxt" runat="server" />
			<asp:Label ID="stateLabel" runat="server" />
			<asp:TextBox ID="stateTxt" runat="server" />
			<asp:Label ID="zipLabel" runat="server" />
			<asp:TextBox ID="zipTxt" runat="server" />
			<asp:Label ID="countryLabel" runat="server" />
			<asp:TextBox ID="countryTxt" runat="server" />
			<asp:Label ID="lblError" runat="server" />
			<asp:ValidationSummary ID="ValidationSummary1" runat="server" />
			<asp:ImageButton ID="btnRegister" runat="server" OnClick="btnRegister_Click" />
		</ContentTemplate>
	</asp:UpdatePanel>
</form>
</body>
</html>
