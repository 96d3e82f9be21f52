<%@ WebService Language="C#" Class="SaaS.WebUI.Dashboard.services.SpecialGrid" %>
