<%@ WebHandler Language="C#" Class="SaaS.WebUI.handlers.SessionStorage.DownloadImageHandler" %>
