<%@ WebService Language="C#" Class="SaaS.WebUI.PerfMon.PerfCounter" %>
