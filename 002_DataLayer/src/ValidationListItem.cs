/*
 * Holds one validation list record as two dictionaries: raw values in PureValues and display
 * values in LocalizedValues. Both lookups fall back from a "(other)Name" key to "Name".
 * PrepareFieldMap and PrepareForClient lay the record out in a fixed column order. Slot 0 is the
 * store field, slot 1 the display field (its localized column when present), slot 2 the primary
 * key and slot 3 the pure store value. The remaining localized fields follow from slot 4 in
 * dictionary order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
    public sealed class ValidationListItem
    {
        public ValidationListItem()
        {
            LocalizedValues = new SaaS.Shared.SaasDictionary<string, object>();
            PureValues = new SaaS.Shared.SaasDictionary<string, object>();
        }

        public SaaS.Shared.SaasDictionary<string, object> LocalizedValues { get; set; }
        public SaaS.Shared.SaasDictionary<string, object> PureValues { get; set; }

        public object GetPureValue(string fieldName)
        {
            return GetDataInternal(PureValues, fieldName);
        }

        public object GetLocalizedValue(string fieldName)
        {
            return GetDataInternal(LocalizedValues, fieldName);
        }

        /// <summary>
        /// Example: "(other)Status" is missing but "Status" exists, so the "Status" value is
        /// returned; Substring(7) strips the seven-character prefix. When neither key exists the
        /// result is null.
        /// </summary>
        private static object GetDataInternal(Dictionary<string, object> source, string fieldName)
        {
            if (source.TryGetValue(fieldName, out var value))
            {
                return value;
            }

            // Fall back to when field name uses NULL-value convetion of "(other)FieldName"
            if (fieldName.StartsWith("(other)"))
            {
                source.TryGetValue(fieldName.Substring(7), out value);
            }

            return value;
        }

        /// <summary>
        /// Slot 3 is never put in the map. Example: store "Status", display "Status", key "RecId"
        /// and localized keys {Status, RecId, Priority} give {Status:0, RecId:2, Priority:4}. The
        /// display field gets no entry of its own because it shares the store field's name.
        /// </summary>
        public Dictionary<string, int> PrepareFieldMap(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMetaData,
            DataLayer.FieldValidationTable fieldValidationTable, DataLayer.ISessionContext sessionContext)
        {
            // Validation list record definition.
            var fieldMap = new Dictionary<string, int> { { fieldValidationTable.StoreFieldRef.Replace("(other)",string.Empty), 0} }; // validation fields
            if (!fieldMap.ContainsKey(fieldValidationTable.DisplayFieldRef.Replace("(other)",string.Empty)))
                fieldMap.Add(fieldValidationTable.DisplayFieldRef.Replace("(other)", string.Empty), 1);

            if (!fieldMap.ContainsKey(tableMetaData.PrimaryKeyFieldRef.Replace("(other)", string.Empty)))
                fieldMap.Add(tableMetaData.PrimaryKeyFieldRef.Replace("(other)", string.Empty), 2); // record ID

            var displayFieldIndex = 4;
            foreach (var item in LocalizedValues) 
            {
                // Keys already mapped are skipped, and so is the localized column of the store
                // field, which is already shown in slot 1.
                if (!fieldMap.ContainsKey(item.Key.Replace("(other)", string.Empty)) &&
                    item.Key != Localization.LocalizationUtils.GetLocalizedColumnName(fieldValidationTable.StoreFieldRef.Replace("(other)", string.Empty), sessionContext.LanguagePack()))
                {
                    fieldMap.Add(item.Key.Replace("(other)", string.Empty), displayFieldIndex); // localized fields
                    displayFieldIndex++;
                }
            }

            return fieldMap;
        }

        /// <summary>
        /// The array is sized to the localized count plus 4, and excluded keys leave trailing
        /// nulls. Example: three localized keys with two excluded give seven slots, with slots 5
        /// and 6 null.
        /// </summary>
        public object[] PrepareForClient(MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMetaData,
            DataLayer.FieldValidationTable fieldValidationTable,
            DataLayer.ISessionContext sessionContext)
        {
            // Validation list record data array definition.
            var dataArray = new object[LocalizedValues.Count() + 4];
            // The raw StoreFieldRef is used here, so an "(other)" prefix reaches the fallback in
            // GetDataInternal.
            dataArray[0] = this.GetLocalizedValue(fieldValidationTable.StoreFieldRef);

            // Obtaining localized value of the field
            var localizedFieldRef = Localization.LocalizationUtils.GetLocalizedColumnName(fieldValidationTable.StoreFieldRef.Replace("(other)", string.Empty), sessionContext.LanguagePack());
            // If localized field exists in data return Resource value instead of Text
            dataArray[1] = this.LocalizedValues.ContainsKey(localizedFieldRef) ? this.GetLocalizedValue(localizedFieldRef) : this.GetLocalizedValue(fieldValidationTable.DisplayFieldRef);
            dataArray[2] = this.GetLocalizedValue(tableMetaData.PrimaryKeyFieldRef);
            dataArray[3] = this.GetPureValue(fieldValidationTable.StoreFieldRef);
            var displayFieldIndex = 4;
            foreach (var item in LocalizedValues) // expose all localized fields
            {
                // The keys compared here are used as they stand, without removing "(other)".
                if (item.Key != fieldValidationTable.DisplayFieldRef.Replace("(other)",string.Empty) &&
                    item.Key != fieldValidationTable.StoreFieldRef.Replace("(other)", string.Empty) &&
                    item.Key != tableMetaData.PrimaryKeyFieldRef.Replace("(other)", string.Empty) &&
                    item.Key != Localization.LocalizationUtils.GetLocalizedColumnName(fieldValidationTable.StoreFieldRef.Replace("(other)", string.Empty), sessionContext.LanguagePack())) // except the fields that are already set
                {
                    dataArray[displayFieldIndex] = item.Value;
                    displayFieldIndex++;
                }
            }

            return dataArray;
        }
    }
}
