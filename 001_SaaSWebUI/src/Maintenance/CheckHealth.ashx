<%@ WebHandler Language="C#" Class="SaaS.WebUI.Maintenance.CheckHealth" %>
