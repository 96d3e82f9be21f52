<%@ WebHandler Language="C#" Class="SaaS.ServiceCatalog.Handlers.DownloadAttachment" %>
