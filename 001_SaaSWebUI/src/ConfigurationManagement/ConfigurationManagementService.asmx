<%@ WebService Language="C#" Class="SaaS.WebUI.ConfigurationManagement.ConfigurationManagementService" %>
