<%@ WebService Language="C#" Class="SaaS.WebUI.ServiceCatalog.Integration.ServiceCatalog" %>
