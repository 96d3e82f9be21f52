<%@ WebService Language="C#" Class="SaaS.WebUI.SocialIT.Services.FeedsService" %>
