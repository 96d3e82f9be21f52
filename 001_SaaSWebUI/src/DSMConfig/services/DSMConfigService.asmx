<%@ WebService Language="C#" Class="SaaS.WebUI.DSMConfig.services.DSMConfigService" %>
