/*
 * Treats a null resolver and a NullFieldResolver alike as having no resolver.
 */
namespace DataLayer
{
    public static class FieldResolverExtensions
    {
        public static bool IsNullFieldResolver(this IFieldResolver fieldResolver)
        {
            return fieldResolver == null || fieldResolver is NullFieldResolver;
        }
    }
}
