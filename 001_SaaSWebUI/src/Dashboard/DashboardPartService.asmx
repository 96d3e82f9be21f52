<%@ WebService Language="C#" Class="SaaS.WebUI.Dashboard.DashboardPartService" %>
