<%@ WebService Language="C#" Class="SaaS.WebUI.BusinessValueDashboard.services.BusinessValueService" %>
