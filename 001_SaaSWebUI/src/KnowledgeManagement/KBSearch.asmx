<%@ WebService Language="C#" Class="SaaS.WebUI.KnowledgeManagement.KBSearch" %>
