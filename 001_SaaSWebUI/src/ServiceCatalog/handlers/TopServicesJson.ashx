<%@ WebHandler Language="C#" Class="SaaS.WebUI.ServiceCatalog.handlers.TopServicesJson" %>
