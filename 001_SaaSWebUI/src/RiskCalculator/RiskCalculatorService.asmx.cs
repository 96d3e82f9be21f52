/*
 * Exposes risk-calculator and Gantt chart operations as script-callable web methods that delegate
 * to RiskCalcController and GanttController with the service's SessionContext. The four risk
 * methods first call SessionAssert(500) and then pass their arguments straight through. The three
 * Gantt methods make no such call before reading tasks, dependencies or chart metadata. Session
 * state is disabled on every method, so each call depends only on its arguments and
 * SessionContext.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Web.Script.Services;

using DataLayer;
using SaaS.WebUI.Action;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.RiskCalculator
{
	[System.Web.Script.Services.ScriptService]
	public class RiskCalculatorService : AppWebService
	{
        /// <summary>
        /// The parameterless constructor is the one the web-service runtime uses to create the
        /// class.
        /// </summary>
        public RiskCalculatorService() { }

        /// <summary>
        /// Passes an ASP.NET Core HttpContext to the base class.
        /// </summary>
        public RiskCalculatorService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

        [WebMethod(EnableSession = false)]
        public RCResponse saveQuestion(List<RiskQuestion> q, List<RiskLevel> rlList, string[] deletedQuestions, string[] deletedAnswers)
        {
            SessionAssert(500);
            return RiskCalcController.saveQuestions(q, rlList,deletedQuestions,deletedAnswers,SessionContext);
        }
        
        [WebMethod(EnableSession = false)]
        public RCResponse getRiskQuestions()
        {
            SessionAssert(500);
            return RiskCalcController.GetRiskQuestions(SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public RCResponse updateObjectRisk(string objectRecId, List<QuestionAnswers> questionAnswers, string objectRiskLevel, string objectRiskLevelId, double riskSum, int riskTotalScore)
        {
            SessionAssert(500);
            return RiskCalcController.UpdateObjectRisk(objectRecId, questionAnswers, SessionContext, objectRiskLevel, objectRiskLevelId, riskSum, riskTotalScore);
        }

        [WebMethod(EnableSession = false)]
        public RCResponse getObjectRiskQuestions(string objectRecId)
        {
            SessionAssert(500);
            return RiskCalcController.GetObjectRiskQuestions(objectRecId, SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public List<GanttTask> GetObjectTasks(string ganttChartName, string objectId)
        {
            return GanttController.GetObjectTasks(ganttChartName, objectId, SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public List<GanttDependency> GetObjectGanttTaskDependencies(string ganttChartName, string objectId)
        {
            return GanttController.GetObjectGanttTaskDependencies(ganttChartName, objectId, SessionContext);
        }
        
        [WebMethod(EnableSession = false)]
        public MetaDataDefinition.Revisions.R1.ReadOnly.IGanttChartMetaData GetGanttChart(string ganttChartName)
        {
            return GanttController.GetGanttChart(ganttChartName, SessionContext);
        }
        
	}

}
