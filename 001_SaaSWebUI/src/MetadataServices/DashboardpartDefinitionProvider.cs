/*
 * The provider builds one accessor from the session context and an updater that wraps that same
 * accessor. It exposes them through the IMetadataProvider getters, which return the same instances
 * on every call.
 */
using DataLayer;

using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public partial class DashboardpartDefinitionProvider : IMetadataProvider, ISupportedMetadataTypes
    {
        private readonly DashboardPartDefinitionAccess _accessor;
        private readonly DashboardPartDefinitionUpdate _updater;

        public DashboardpartDefinitionProvider(ISessionContext sessionContext)
        {
            _accessor = new DashboardPartDefinitionAccess(sessionContext);
            _updater = new DashboardPartDefinitionUpdate(_accessor, sessionContext);
        }

        public IMetadataAccess GetAccessor()
        {
            return _accessor;
        }

        public IMetadataUpdate GetUpdater()
        {
            return _updater;
        }
    }
}
