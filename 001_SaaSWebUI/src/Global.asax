<%@ Application Language="C#" Inherits="SaaS.WebUI.Global" %>
