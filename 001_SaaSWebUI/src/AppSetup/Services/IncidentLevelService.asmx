<%@ WebService Language="C#" Class="SaaS.WebUI.AppSetup.Services.IncidentLevelService" %>
