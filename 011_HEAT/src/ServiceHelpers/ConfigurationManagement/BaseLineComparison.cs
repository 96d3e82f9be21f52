using System;
using DataLayer;
using SaaS.WebUI.Services;

namespace HEAT.ServiceHelpers.ConfigurationManagement
{
    // Compares two baselines (snapshots) of a configuration item and its related items, or shows one baseline.
    public class BaseLineComparison
    {
        public BaseLineComparison(string fromId, string toId, string objectId, string objectRef, bool baselineOnly, ISessionContext context)
        {
            FromId = fromId;
            ToId = toId;
            ObjectId = objectId;
            ObjectRef = objectRef;
            BaselineOnly = baselineOnly;
            Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public string FromId { get; private set; }

        public string ToId { get; private set; }

        public string ObjectId { get; private set; }

        public string ObjectRef { get; private set; }

        public bool BaselineOnly { get; private set; }

        public ISessionContext Context { get; private set; }

        // The stored baseline snapshot format (Frs_Baseline data) is not known here.
        public GenericResult GetBaselineInfo()
        {
            throw new NotImplementedException();
        }

        public GenericResult GetBaselineComparisonTree()
        {
            throw new NotImplementedException();
        }
    }
}
