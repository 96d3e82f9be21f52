<%@ WebHandler Language="C#" Class="SaaS.WebUI.SelfService.Handlers.UploadAttachmentHandler" %>
