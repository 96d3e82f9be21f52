<%@ Page Language="C#" Inherits="SaaS.WebUI.Handlers.Sso.SsoProviderLog" MasterPageFile="~/Main.Master" %>
<asp:Content ContentPlaceHolderID="Content" runat="server">
	<form id="postForm" runat="server">
		<asp:HiddenField ID="logData" runat="server" />
		<asp:HiddenField ID="isResponseMode" runat="server" />
		<asp:Button ID="RedirectButton" runat="server" OnClick="RedirectButton_Click" />
	</form>
	<script type="text/javascript">
		var requestLog = <%= RequestLogJsonArr %>;
		var responseLog = <%= ResponseLogJsonArr %>;
	</script>
</asp:Content>
