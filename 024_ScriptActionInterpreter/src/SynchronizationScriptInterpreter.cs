using System;
using System.Collections.Generic;
using System.Data;
using ActionShared.IntegrationService;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ScriptActionInterpreter.Security;

namespace ScriptActionInterpreter
{
    public class SynchronizationScriptInterpreter
    {
        public SynchronizationScriptInterpreter(ScriptConsole console, Dictionary<string, object> heatContext, string wsdlFolder, ExecutionTrustLevel trustLevel)
        {
            Console = console ?? new ScriptConsole();
            HeatContext = heatContext ?? new Dictionary<string, object>();
            WsdlFolder = wsdlFolder;
            TrustLevel = trustLevel;
        }

        public ScriptConsole Console { get; }

        public Dictionary<string, object> HeatContext { get; }

        public string WsdlFolder { get; }

        public ExecutionTrustLevel TrustLevel { get; }

        public static void ExecuteScript(ScriptExecutionContext context, string scriptId, Dictionary<string, object> scriptArgs)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            throw new NotImplementedException();
        }

        public DataTable GetRecords(ScriptExecutionContext context, string script, WebServiceConnection[] connections, Dictionary<string, string> headers,
            ITableMetaData businessObject, object validationList, string masterObjectName, IDictionary<string, object> masterObject)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            throw new NotImplementedException();
        }
    }
}
