<%@ WebService Language="C#" Class="SaaS.WebUI.BPE.Workflow" %>
