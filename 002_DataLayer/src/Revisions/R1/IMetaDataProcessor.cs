/*
 * Hooks around metadata persistence: ShouldLoad returns a boolean for a processor context. The
 * After hooks for load, insert, update and delete take that same context and an optional outer
 * connection.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Revisions.R1
{
    public interface IMetaDataProcessor
    {
        bool ShouldLoad(MetaDataProcessorContext context);
        void AfterLoad(MetaDataProcessorContext context, IConnection outerConnection=null);
        void AfterInsert(MetaDataProcessorContext context, IConnection outerConnection = null);
        void AfterUpdate(MetaDataProcessorContext context, IConnection outerConnection = null);
        void AfterDelete(MetaDataProcessorContext context, IConnection outerConnection = null);
    }
}
