/*
 * Exposes the name of the QuickActionType.Variables enum member as a shared string.
 */
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Expressions.Variables
{
    public static class Variables
    {
        public static readonly string TypeName = QuickActionType.Variables.ToString();
    }
}
