<%@ WebService Language="C#" Class="SaaS.WebUI.AdminUI.services.ReleaseTool" %>
