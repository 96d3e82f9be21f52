<%@ WebHandler Language="C#" Class="SaaS.WebUI.css.dynamic.DynamicStyleGenerator" %>
