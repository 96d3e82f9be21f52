using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI
{
    public static partial class DashboardLocalizationController
    {
        /// <summary>
        /// Reads the translations of every object of the type (or of one object when objectId is given), keyed by object name.
        /// </summary>
        public static Dictionary<string, List<FieldTranslation>> GetTranslationsByType(string objectType, string objectId, ISessionContext context, IConnection connection)
        {
            // Without a caller-supplied connection the method opens its own, calls itself with it
            // and disposes it on return.
            if (connection == null)
            {
                using (var ownConnection = new DataLayer.Connection(context))
                {
                    return GetTranslationsByType(objectType, objectId, context, ownConnection);
                }
            }

            var result = new Dictionary<string, List<FieldTranslation>>();
            using (var q = new Query() { Connection = connection })
            {
                q.AddTable("Bradalin_def_translations");
                q.AddFields(MetaDataTranslationTable.ObjectNameField, MetaDataTranslationTable.PropertyNameField,
                    MetaDataTranslationTable.CultureField, MetaDataTranslationTable.TranslationField);
                q.AddWhere(r => r.tf[MetaDataTranslationTable.ObjectTypeField] == objectType);
                if (!string.IsNullOrEmpty(objectId))
                {
                    q.AddWhere(r => r.tf[MetaDataTranslationTable.ObjectNameField] == objectId);
                }
                // Sorting by object name and then property name places all rows of one property
                // next to each other, which the grouping below relies on.
                q.AddOrderBy(r => r.tf[MetaDataTranslationTable.ObjectNameField]);
                q.AddOrderBy(r => r.tf[MetaDataTranslationTable.PropertyNameField]);

                foreach (Record r in q)
                {
                    string objectName = r.tf[MetaDataTranslationTable.ObjectNameField].FetchString();
                    string propertyName = r.tf[MetaDataTranslationTable.PropertyNameField].FetchString();
                    List<FieldTranslation> fields;
                    if (!result.TryGetValue(objectName, out fields))
                    {
                        fields = new List<FieldTranslation>();
                        result.Add(objectName, fields);
                    }
                    // Only the last field of the object is checked, which is enough because of the
                    // sort order. For example, rows Incident/Status/en-US, Incident/Subject/en-US,
                    // Incident/Subject/de-DE give Incident two fields, Status with one translation
                    // and Subject with two.
                    FieldTranslation field = fields.Count > 0 && fields[fields.Count - 1].FieldName == propertyName ? fields[fields.Count - 1] : null;
                    if (field == null)
                    {
                        field = new FieldTranslation { FieldName = propertyName };
                        fields.Add(field);
                    }
                    field.Translations.Add(new Translation
                    {
                        Culture = r.tf[MetaDataTranslationTable.CultureField].FetchString(),
                        Value = r.tf[MetaDataTranslationTable.TranslationField].FetchString()
                    });
                }
            }
            return result;
        }
    }
}
