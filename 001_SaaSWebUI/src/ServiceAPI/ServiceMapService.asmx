<%@ WebService Language="C#" Class="SaaS.WebUI.ServiceAPI.ServiceMapService" %>
