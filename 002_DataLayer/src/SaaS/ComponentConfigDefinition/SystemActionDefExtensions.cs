/*
 * Reads an action definition's ActionDef as a chosen QuickActionMetaData subtype, giving null when
 * the definition is null or the metadata is another type.
 */
using MetaDataDefinition.Revisions.R1;

namespace DataLayer
{
    public static class SystemActionDefExtensions
    {
        public static T GetMetaData<T>(this SaaS.ComponentConfigDefinition.SystemActionDef actionDef) where T : QuickActionMetaData
        {
            return actionDef?.ActionDef as T;
        }
    }
}
