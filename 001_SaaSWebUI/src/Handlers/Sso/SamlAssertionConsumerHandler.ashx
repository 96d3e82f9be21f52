<%@ WebHandler Language="C#" Class="SaaS.WebUI.Handlers.Sso.SamlAssertionConsumerHandler" %>
