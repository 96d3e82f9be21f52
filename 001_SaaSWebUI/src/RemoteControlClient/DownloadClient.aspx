<%@ Page Language="C#" Inherits="SaaS.WebUI.DownloadClient" %>
<html>
<body>
<img id="AjaxIndicator" runat="server" />
<asp:Literal ID="LoaderProduct" runat="server" />
</body>
</html>
