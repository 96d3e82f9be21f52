/*
 * Carries what a script run takes from its caller: the session, a data connection, an action
 * executor and the WSDL folder.
 */
using System;
using DataLayer;

namespace ScriptActionInterpreter
{
    public class ScriptExecutionContext
    {
        public ScriptExecutionContext(ISessionContext sessionContext, IConnection connection, object actionExecutor, string wsdlFolder)
        {
            // Only the session is required; the connection, executor and folder may be null.
            SessionContext = sessionContext ?? throw new ArgumentNullException("sessionContext");
            Connection = connection;
            ActionExecutor = actionExecutor;
            WsdlFolder = wsdlFolder;
        }

        public ISessionContext SessionContext { get; }

        public IConnection Connection { get; }

        public object ActionExecutor { get; }

        public string WsdlFolder { get; }
    }
}
