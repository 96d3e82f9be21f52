<%@ WebService Language="C#" Class="SaaS.WebUI.Maintenance.EventLogService" %>
