<%@ WebService Language="C#" Class="SaaS.WebUI.ServiceAPI.SCW.IntegrationService" %>
