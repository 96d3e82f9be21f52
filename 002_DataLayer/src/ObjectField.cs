/*
 * Describes one metadata-backed column of an ObjectTable in a query, linking field metadata to its
 * table and, optionally, to a validation list. The query name is built from the table key and
 * field name, and a culture-specific variant appends the culture to it. The boolean properties
 * work out string type and translation behaviour from the field and validation metadata. Instances
 * are created only inside the assembly and can be copied with Clone.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public class ObjectField : QueryField, ICloneable
    {
        private string _queryName;
        public IFieldMetaData Field;
        public string FieldAlias;
        public ObjectTable ObjectTable;
        public IValidatedFieldMetaData ValidatedFieldMeta;
        public IValidationListDefinition ValidationListMeta;
        public bool EnclosedValidationListTranslation;

        internal ObjectField()
        {
        }

        public override string GetQueryName()
        {
            // Computed on the first call and cached, so later changes to ObjectTable.TableKey or
            // Field.FieldName do not alter the name this instance returns.
            return _queryName ?? (_queryName = ObjectTable.TableKey + "." + Field.FieldName);
        }

        public bool IsFlatlyTranslated
        {
            get
            {
                return Field.IsLocalizable
                    || ValidationListMeta != null && ValidationListMeta.TableRef == ObjectTable.TableKey;
            }
        }

        public bool IsDataSegregationJoinTablePrimaryKeyField
        {
            get
            {
                return ObjectTable.IsDataSegregationJoinTable && Field.FieldName == ObjectTable.Table.PrimaryKeyFieldRef;
            }
        }

        public string GetTranslatedQueryName(string culture)
        {
            // "fr-FR" on table key "T1" and field "Name" gives "T1.Name_fr_FR"; null or any casing
            // of "en-us" gives the plain "T1.Name".
            if (culture != null && !culture.Equals("en-us", StringComparison.OrdinalIgnoreCase))
            {
                return GetQueryName() + "_" + culture.Replace("-", "_");
            }
            return GetQueryName();
        }

        public bool IsDbStringType
        {
            get { return DBDataTypeConversion.IsStringType(Field.DataType); }
        }

        public bool IsDBLimitedStringType
        {
            get { return DBDataTypeConversion.IsLimitedStringType(Field.DataType); }
        }

        public bool IsDBLongStringType
        {
            get { return DBDataTypeConversion.IsLongStringType(Field.DataType); }
        }

        public bool ValueCanBeTranslated
        {
            get
            {
                // Otherwise translation is possible only through a translated validation list
                // reached by a validated field that has a non-empty ValidatedIdFieldRef.
                if (Field.IsLocalizable || EnclosedValidationListTranslation)
                {
                    return true;
                }
                return ValidationListMeta != null
                    && ValidatedFieldMeta != null
                    && !string.IsNullOrEmpty(ValidatedFieldMeta.ValidatedIdFieldRef)
                    && ValidationListMeta.Translated;
            }
        }

        /// <summary>
        /// The cached query name is not carried over, so the copy rebuilds it from its own
        /// ObjectTable and Field on first use.
        /// </summary>
        public object Clone()
        {
            return new ObjectField
            {
                Index = Index,
                Field = Field,
                FieldAlias = FieldAlias,
                ObjectTable = ObjectTable,
                ValidatedFieldMeta = ValidatedFieldMeta,
                ValidationListMeta = ValidationListMeta,
                EnclosedValidationListTranslation = EnclosedValidationListTranslation
            };
        }
    }
}
