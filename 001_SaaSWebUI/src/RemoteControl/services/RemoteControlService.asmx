<%@ WebService Language="C#" Class="SaaS.WebUI.RemoteControl.services.RemoteControlService" %>
