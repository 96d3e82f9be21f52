/*
 * Exposes one metadata reader, one metadata updater and a fixed list of supported metadata kinds
 * through the provider interfaces. Each getter returns the same instance held in a field, so every
 * caller of GetUpdater shares the changes that MetadataUpdate keeps queued until its Commit runs.
 */
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.MetadataServices
{
    public partial class MetadataProvider : IMetadataProvider, ISupportedMetadataTypes
    {
        readonly MetadataAccess _metadataAccess = new MetadataAccess();
        /// <summary>
        /// Built with a null session context, which MetadataUpdate stores and passes to its
        /// logging, standardization, lookup and typed update calls.
        /// </summary>
        readonly MetadataUpdate _metadataUpdate = new MetadataUpdate(null);

        /// <summary>
        /// SupportedMetadataTypes hands out this array as is, in this order.
        /// </summary>
        private MetadataType[] _supportedTypes = new[]
        {
            MetadataType.BusinessObject,
            MetadataType.Counter,
            MetadataType.Rule,
            MetadataType.RuleOverride,
            MetadataType.BusinessRule,
            MetadataType.Grid,
            MetadataType.ObjectSearch,
            MetadataType.QuickAction,
            MetadataType.Layout,
            MetadataType.TaskPickList,
            MetadataType.TaskForm,
            MetadataType.Permission,
            MetadataType.BrandingOptions,
            MetadataType.TaskType,
            MetadataType.Role,
            MetadataType.PickList,
            MetadataType.Chartpart,
            MetadataType.Gridpart,
            MetadataType.Dashboard,
            MetadataType.GanttChart,
            MetadataType.Calendar,
            MetadataType.ViewPart,
            MetadataType.Webhook
        };

        public IMetadataAccess GetAccessor()
        {
            return _metadataAccess;
        }

        public IMetadataUpdate GetUpdater()
        {
            return _metadataUpdate;
        }

        public System.Collections.Generic.IEnumerable<MetadataType> SupportedMetadataTypes()
        {
            return _supportedTypes;
        }
    }
}
