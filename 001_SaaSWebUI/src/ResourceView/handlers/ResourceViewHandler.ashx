<%@ WebHandler Language="C#" Class="SaaS.WebUI.ResourceView.handlers.ResourceViewHandler" %>
