using System;

namespace SaaS.SAPShared
{
    [Serializable]
    public class VerifyIncidentSolutionRequest : SAPRequestBase
    {
        public IctIncidentStatement[] IctStatements { get; set; }

        public string GetResolution()
        {
            return IctStatements.GetStatementText("SUSO");
        }
    }
}
