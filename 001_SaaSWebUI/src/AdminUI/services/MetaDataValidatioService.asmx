<%@ WebService Language="C#" Class="SaaS.WebUI.AdminUI.services.MetadataCutomValidator" %>
