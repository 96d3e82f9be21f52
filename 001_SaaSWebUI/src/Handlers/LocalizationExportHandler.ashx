<%@ WebHandler Language="C#" Class="SaaS.WebUI.handlers.LocalizationExportHandler" %>
