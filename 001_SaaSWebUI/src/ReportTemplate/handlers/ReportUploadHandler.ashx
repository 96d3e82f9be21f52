<%@ WebHandler Language="C#" Class="SaaS.WebUI.ReportTemplate.handlers.ReportUploadHandler" %>
