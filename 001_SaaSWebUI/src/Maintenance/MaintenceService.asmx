<%@ WebService Language="C#" Class="SaaS.WebUI.Maintenance.MaintenanceService" %>
