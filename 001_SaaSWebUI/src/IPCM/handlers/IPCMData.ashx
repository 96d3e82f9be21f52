<%@ WebHandler Language="C#" Class="SaaS.WebUI.IPCM.handlers.IPCMData" %>
