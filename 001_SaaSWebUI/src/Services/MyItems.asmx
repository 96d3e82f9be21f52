<%@ WebService Language="C#" Class="SaaS.WebUI.Services.MyItemsService" %>
