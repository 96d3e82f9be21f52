<%@ WebHandler Language="C#" Class="SaaS.WebUI.Dashboard.rss" %>
