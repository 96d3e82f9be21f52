using System;

namespace ActionShared.IntegrationService
{
    public class IntegrationServiceClient : IDisposable
    {
        public string GetExternalData(string sessionKey, string tenantId, string locale, string scriptId, string masterObjectName, string masterObjectXml, string argsXml)
        {
            throw new NotImplementedException();
        }

        public string GetExternalPicklistData(string sessionKey, string tenantId, string locale, string scriptId, string masterObjectName, string masterObjectXml,
            string validatorRef, string validatedFieldTableRef, string validatedField, string argsXml)
        {
            throw new NotImplementedException();
        }

        public void SynchronizeData(string sessionKey, string tenantId, string scriptId, string argsXml)
        {
            throw new NotImplementedException();
        }

        public void SynchronizeDataAsync(string sessionKey, string tenantId, string scriptId, string argsXml, int waitForSeconds)
        {
            throw new NotImplementedException();
        }

        public void ExecuteScript<TScript, TResult>(string sessionKey, TScript script, ref TResult scriptResult)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }
    }
}
