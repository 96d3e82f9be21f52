<%@ WebService Language="C#" Class="SaaS.WebUI.SelfService.SelfServiceSvc" %>
