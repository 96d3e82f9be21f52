<%@ WebService Language="C#" Class="SaaS.WebUI.CIMap.CIEditor" %>
