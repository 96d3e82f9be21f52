<%@ WebService Language="C#" Class="SaaS.WebUI.Services.EventSubscriptionService" %>
