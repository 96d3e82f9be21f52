<%@ WebService Language="C#" Class="SaaS.WebUI.IPCM.services.IPCMIntegration" %>
