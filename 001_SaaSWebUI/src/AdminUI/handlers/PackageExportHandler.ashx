<%@ WebHandler Language="C#" Class="SaaS.WebUI.AdminUI.handlers.PackageExportHandler" %>
