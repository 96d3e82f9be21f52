<%@ WebHandler Language="C#" Class="CentralConfig.CheckSessionKey" %>
