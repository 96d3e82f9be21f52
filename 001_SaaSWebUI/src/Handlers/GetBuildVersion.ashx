<%@ WebHandler Language="C#" Class="SaaS.WebUI.Handlers.GetBuildVersion" %>
