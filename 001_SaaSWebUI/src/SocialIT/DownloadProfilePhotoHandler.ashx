<%@ WebHandler Language="C#" Class="SaaS.WebUI.SocialIT.DownloadProfilePhotoHandler" %>
