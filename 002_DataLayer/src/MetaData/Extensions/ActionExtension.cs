/*
 * Treats a related-object context as null when it is null, has no TableRef, or its Data reports
 * IsNullFieldResolver.
 */
using static SaaS.ComponentConfigDefinition.SystemActionDef;

namespace DataLayer.MetaData.Extensions
{
    public static class ActionExtension
    {
        public static bool IsNullRelatedObject(this RelatedObjectContext relatedObject)
        {
            return relatedObject == null || relatedObject.TableRef == null || relatedObject.Data.IsNullFieldResolver();
        }
    }
}
