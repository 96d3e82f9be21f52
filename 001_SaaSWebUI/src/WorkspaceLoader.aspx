<%@ Page Language="C#" Inherits="SaaS.WebUI.WorkspaceLoader" MasterPageFile="~/Main.Master" %>
<asp:Content ContentPlaceHolderID="Content" runat="server">
</asp:Content>
