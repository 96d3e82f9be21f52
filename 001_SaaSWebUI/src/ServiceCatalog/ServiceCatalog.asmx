<%@ WebService Language="C#" Class="SaaS.WebUI.ServiceCatalog.ServiceCatalog" %>
