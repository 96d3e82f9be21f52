<%@ WebService Language="C#" Class="SaaS.WebUI.Dashboard.Command.CommandList" %>
