<%@ WebHandler Language="C#" Class="SaaS.WebUI.LoginHandler" %>
