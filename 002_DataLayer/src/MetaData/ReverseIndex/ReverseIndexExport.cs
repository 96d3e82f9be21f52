/*
 * String constants for reverse-index export, each equal to its own name: name, tag, field name and
 * ref, display field ref, update fields, and relationship tag.
 */
namespace DataLayer.MetaData.ReverseIndex
{
    public static class ReverseIndexExport
    {
        public const string Name = "Name";
        public const string Tag = "Tag";
        public const string FieldName = "FieldName";
        public const string FieldRef = "FieldRef";
        public const string DisplayFieldRef = "DisplayFieldRef";
        public const string UpdateFields = "UpdateFields";
        public const string RelationshipTag = "RelationshipTag";
    }
}
