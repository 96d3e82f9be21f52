<%@ Page Language="C#" Inherits="SaaS.WebUI.Report.handlers.ReportViewer" %>
<%@ Register Assembly="SaaS.WebUI" Namespace="Microsoft.Reporting.WebForms" TagPrefix="rsweb" %>
<html>
<head id="Head1" runat="server"></head>
<body>
<form id="RptForm" runat="server">
<asp:ScriptManager ID="RptScriptManager" runat="server" />
<rsweb:ReportViewer ID="SaaSRptViewer" runat="server" />
</form>
</body>
</html>
