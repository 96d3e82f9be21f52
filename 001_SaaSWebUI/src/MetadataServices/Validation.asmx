<%@ WebService Language="C#" Class="SaaS.WebUI.MetadataServices.Validation" %>
