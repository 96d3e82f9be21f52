using SaaS.StandardizedMetadata;
using DataLayer;
using System.Collections.Generic;

namespace SaaS.WebUI.MetadataServices
{
    public class ValidationDataProvider : IMetadataProvider
    {
        private readonly ValidationDataAccess _accessor;
        private readonly ValidationDataUpdate _updater;

        public ValidationDataProvider(ISessionContext sessionContext)
        {
            // The updater should use the accessor to grab the definition and make the changes it needs when the metadata is only part of a larger XML element
            _accessor = new ValidationDataAccess(sessionContext);
            _updater = new ValidationDataUpdate(_accessor, sessionContext);
        }
        public IMetadataAccess GetAccessor()
        {
            return _accessor;
        }

        public IMetadataUpdate GetUpdater()
        {
            return _updater;
        }

        public IEnumerable<MetadataType> SupportedMetadataTypes()
        {
            return new[]
            {
                MetadataType.ValidationData
            };
        }
    }
}
