<%@ WebService Language="C#" Class="SaaS.WebUI.RiskCalculator.RiskCalculatorService" %>
