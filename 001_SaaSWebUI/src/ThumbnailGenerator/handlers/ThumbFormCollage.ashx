<%@ WebHandler Language="C#" Class="SaaS.WebUI.ThumbnailGenerator.handlers.ThumbFormCollage" %>
