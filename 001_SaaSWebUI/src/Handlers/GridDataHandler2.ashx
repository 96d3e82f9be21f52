<%@ WebHandler Language="C#" Class="SaaS.WebUI.Handlers.GridDataHandler2" %>
