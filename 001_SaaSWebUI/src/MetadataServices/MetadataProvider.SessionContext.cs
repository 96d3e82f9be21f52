/*
 * Two constructors: the parameterless one assigns nothing itself, and the other builds both
 * metadata helpers from one session context.
 */
using DataLayer;

namespace SaaS.WebUI.MetadataServices
{
    public partial class MetadataProvider
    {
        public MetadataProvider()
        {
        }

        public MetadataProvider(ISessionContext sessionContext)
        {
            _metadataAccess = new MetadataAccess(sessionContext);
            _metadataUpdate = new MetadataUpdate(sessionContext);
        }
    }
}
