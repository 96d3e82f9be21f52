<%@ WebService Language="C#" Class="SaaS.WebUI.Maintenance.services.MetaDataUpgradeService" %>
