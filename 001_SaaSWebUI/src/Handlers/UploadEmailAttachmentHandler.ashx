<%@ WebHandler Language="C#" Class="SaaS.WebUI.Handlers.UploadEmailAttachmentHandler" %>
