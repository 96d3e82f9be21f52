/*
 * Runs the validator only under a tenant lock keyed RMV; when TenantLockKey returns null, the run
 * is skipped and an empty message list comes back.
 */
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.MetadataValidation
{
    public partial class Validator
    {
        private const string RunValidatorTaskKey = "RMV";

        public List<MessageLog> RunValidator(ISessionContext sessionContext, string schema)
        {
            var taskLock = SingleTaskController.TenantLockKey(RunValidatorTaskKey, sessionContext);
            if (taskLock == null)
            {
                return new List<MessageLog>();
            }

            return RunValidator(sessionContext, schema, taskLock);
        }
    }
}
