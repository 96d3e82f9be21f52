<%@ WebHandler Language="C#" Class="SaaS.ServiceCatalog.Handlers.UploadAttachment" %>
