<%@ WebService Language="C#" Class="SaaS.WebUI.Staging.StagingWebServices" %>
