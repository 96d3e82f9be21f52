using System;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.src
{
    public partial class SurveyController
    {
        public static List<SurveyResult> GetSurveyResults(string objectRef, string objectRecId, ISessionContext context)
        {
            throw new NotImplementedException();
        }
    }
}
