<%@ WebService Language="C#" Class="SaaS.WebUI.ServiceAPI.ServiceCatalog.ServiceCatalog" %>
