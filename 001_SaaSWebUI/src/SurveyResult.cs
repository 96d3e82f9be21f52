/*
 * Holds one survey question and its answer as two public string fields, next to an empty partial
 * SurveyController declaration.
 */
using System.Web;
using System.Web.Mvc;

using DataLayer;
using DataLayer.Extensions;
using Sso = ServiceManager.Authentication.Sso;
using DataLayer.DataLayerDatabase;
using System.Transactions;

namespace SaaS.WebUI.src
{
	public class SurveyResult
	{

        public string Question;
        public string Answer;
        
    }
	
    public partial class SurveyController
    {
    }
}
