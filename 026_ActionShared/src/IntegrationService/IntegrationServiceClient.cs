/*
 * Forwards integration service calls to ScriptHostStandIn within the process: external data,
 * picklist data, synchronisation and script execution. Each call passes the session key and script
 * id along with its own arguments.
 */
using System;
using BRADALIN.Integration.Connection;
using IntegrationHostStandIn;

namespace ActionShared.IntegrationService
{
    public class IntegrationServiceClient : IDisposable
    {
        public string GetExternalData(string sessionKey, string tenantId, string locale, string scriptId, string masterObjectName, string masterObjectXml, string argsXml)
        {
            return ScriptHostStandIn.GetExternalData(sessionKey, locale, scriptId, masterObjectName, masterObjectXml, argsXml);
        }

        public string GetExternalPicklistData(string sessionKey, string tenantId, string locale, string scriptId, string masterObjectName, string masterObjectXml,
            string validatorRef, string validatedFieldTableRef, string validatedField, string argsXml)
        {
            return ScriptHostStandIn.GetExternalPicklistData(sessionKey, locale, scriptId, masterObjectName, masterObjectXml, validatorRef, validatedFieldTableRef, validatedField, argsXml);
        }

        public void SynchronizeData(string sessionKey, string tenantId, string scriptId, string argsXml)
        {
            ScriptHostStandIn.SynchronizeData(sessionKey, scriptId, argsXml);
        }

        public void SynchronizeDataAsync(string sessionKey, string tenantId, string scriptId, string argsXml, int waitForSeconds)
        {
            ScriptHostStandIn.SynchronizeDataAsync(sessionKey, scriptId, argsXml, waitForSeconds);
        }

        /// <summary>
        /// Only ScriptDef scripts and ScriptResultDef results are carried through. Another script
        /// type reaches the host as null. A result that is not a ScriptResultDef is replaced by a
        /// fresh one, which is written back only when it is a TResult. With TResult as
        /// ScriptResultDef and a null scriptResult, the caller gets back the new instance the host
        /// filled.
        /// </summary>
        public void ExecuteScript<TScript, TResult>(string sessionKey, TScript script, ref TResult scriptResult)
        {
            var result = scriptResult as ScriptResultDef ?? new ScriptResultDef();
            ScriptHostStandIn.ExecuteScript(sessionKey, script as ScriptDef, result);
            if (result is TResult)
            {
                scriptResult = (TResult)(object)result;
            }
        }

        /// <summary>
        /// The class holds no fields, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
