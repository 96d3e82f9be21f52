<%@ WebService Language="C#" Class="SaaS.WebUI.Messenger.MessengerService" %>
