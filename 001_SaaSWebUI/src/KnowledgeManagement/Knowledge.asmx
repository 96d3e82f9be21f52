<%@ WebService Language="C#" Class="SaaS.WebUI.KnowledgeManagement.Knowledge" %>
