<%@ WebService Language="C#" Class="SaaS.WebUI.Report.ReportService" %>
