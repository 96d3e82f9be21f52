/*
 * Decides what type a field should have when the revision applies: Link for link fields,
 * ValidatedField for validated fields, and otherwise the field's current type.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;

namespace SaaS.WebUI.MetadataServices.Revisions
{
    internal partial class ByRevision635
    {
        private bool TryGetCorrectFieldType(FieldMetaData fieldMeta, TableMetaData tableMeta, Dictionary<string, TableMetaData> tables,
            out FieldType correctType, out Dictionary<string, FieldType> correctTypesOfRelatedFields)
        {
            correctTypesOfRelatedFields = new Dictionary<string, FieldType>();
            correctType = fieldMeta.FieldType;
            ITableMetaData table = tableMeta;
            IFieldMetaData field = fieldMeta;

            // For a link field, at most one suffix is stripped with ordinal comparison,
            // RECID_SUFFIX first, to get the root name.
            if (IsLinkField(field, table))
            {
                correctType = FieldType.Link;
                var rootName = fieldMeta.FieldName;
                if (rootName.EndsWith(RECID_SUFFIX, System.StringComparison.Ordinal))
                {
                    rootName = RemoveSuffix(rootName, RECID_SUFFIX);
                }
                else if (rootName.EndsWith(CATEGORY_SUFFIX, System.StringComparison.Ordinal))
                {
                    rootName = RemoveSuffix(rootName, CATEGORY_SUFFIX);
                }

                // The root name and both suffixed forms are checked. Any that exist in the table,
                // other than this field itself, are also reported as Link.
                foreach (var related in new[] { rootName, rootName + RECID_SUFFIX, rootName + CATEGORY_SUFFIX })
                {
                    if (related != fieldMeta.FieldName && table.Fields.ContainsKey(related))
                    {
                        correctTypesOfRelatedFields[related] = FieldType.Link;
                    }
                }
                return true;
            }

            if (IsValidatedField(field, table))
            {
                correctType = FieldType.ValidatedField;
            }

            // This returns true on every path.
            return true;
        }
    }
}
