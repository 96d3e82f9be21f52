/*
 * Request whose GetResolution joins the texts of the SUSO statements, or returns null when there
 * are none.
 */
using System;

namespace SaaS.SAPShared
{
    public class VerifyIncidentSolutionRequest : SAPRequestBase
    {
        public IctIncidentStatement[] IctStatements { get; set; }

        public string GetResolution()
        {
            return IctStatements.GetStatementText("SUSO");
        }
    }
}
