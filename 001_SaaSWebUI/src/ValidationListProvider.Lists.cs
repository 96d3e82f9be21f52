/*
 * Serves validation lists to the client: definitions by id, and one list's values for a field,
 * narrowed by the field's condition, a search pattern and the row limit. GetValidationListData
 * loads the definition and its table, builds the field validation table and takes all items. It
 * applies the condition only when objectId names an object in the data model whose table declares
 * the validated field with a condition. The search runs on each item's localized display value,
 * and More reports whether rows were cut off by the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI {
    public partial class ValidationListProvider {
        /// <summary>
        /// The definitions of the requested validation lists, keyed by id; unknown ids are left out.
        /// </summary>
        public object GetValidationListsInfo(List<string> ids) {
            var result = new Dictionary<string, IValidationListDefinition>();
            // A null id list counts as empty. Empty ids are skipped, and duplicates are looked up
            // once.
            foreach (var id in (ids ?? new List<string>()).Where(i => !string.IsNullOrEmpty(i)).Distinct()) {
                var definition = global::DataLayer.Meta.Readonly.Get<IValidationListDefinition>(id, SessionContext);
                if (definition != null) {
                    result[id] = definition;
                }
            }
            return result;
        }

        /// <summary>
        /// The values of the validation list matching the search pattern, at most MaximumRows, filtered by the list's condition for the object's data.
        /// </summary>
        public object GetValidationListData(string validatorRef, string validatedField, string searchPattern, DataModel dataModel, string objectId) {
            var context = SessionContext;
            var definition = global::DataLayer.Meta.Readonly.Get<IValidationListDefinition>(validatorRef, context);
            if (definition == null) {
                // An unknown list name throws instead of returning an empty list.
                throw new ValidationListException(S._E("Validation list with name '{0}' doesn't exist", validatorRef));
            }
            var validationTable = global::DataLayer.Meta.Readonly.Get<ITableMetaData>(definition.TableRef, context);
            var fieldValidationTable = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(string.Empty, definition, context);
            IEnumerable<ValidationListItem> items = ValidationListDataController.GetPureValidationListData(fieldValidationTable, context);

            DataObject dataObject = null;
            // Without a data model, an objectId, or a matching object, no condition filter is
            // applied.
            if (dataModel?.Objects != null && !string.IsNullOrEmpty(objectId)) {
                dataModel.Objects.TryGetValue(objectId, out dataObject);
            }
            var table = dataObject == null ? null : global::DataLayer.Meta.Readonly.Get<ITableMetaData>(dataObject.TableRef, context);
            IValidatedFieldMetaData validated = null;
            if (table?.ValidatedFields != null && !string.IsNullOrEmpty(validatedField) && table.ValidatedFields.TryGetValue(validatedField, out validated)
                && validated.Condition != null) {
                items = FilterItemsByCondition(validated.Condition, items, validationTable.TableName);
            }

            if (!string.IsNullOrEmpty(searchPattern)) {
                // Both "%" and "*" act as wildcards. A pattern without one matches anywhere, so
                // "ab" becomes "*ab*".
                string pattern = searchPattern.Replace('%', '*');
                if (!pattern.Contains("*")) {
                    pattern = "*" + pattern + "*";
                }
                // Everything else is escaped, so only the wildcards are special. The match is
                // case-insensitive and anchored: "a*b" matches "AxxB" but not "xab".
                var regex = new System.Text.RegularExpressions.Regex("(?i)^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$");
                items = items.Where(vl => regex.IsMatch(Convert.ToString(vl.GetLocalizedValue(fieldValidationTable.DisplayFieldRef)))).ToList();
            }

            // Materializing once lets the total count and the first MaximumRows come from one pass
            // through the filters.
            var list = items.ToList();
            var shown = list.Take(MaximumRows).ToList();
            // FieldMap comes from the first shown item, so it is null when nothing matches.
            return new ValidationListClientDataContainer {
                FieldMap = shown.FirstOrDefault()?.PrepareFieldMap(validationTable, fieldValidationTable, context),
                Data = shown.Select(vl => vl.PrepareForClient(validationTable, fieldValidationTable, context)).ToList(),
                AutoSelectSingleValue = fieldValidationTable.AutoSelectSingleValue,
                More = list.Count > MaximumRows
            };
        }
    }
}
