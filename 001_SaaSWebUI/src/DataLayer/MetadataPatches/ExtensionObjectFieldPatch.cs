/*
 * Compares every extension table's fields with the fields of its group base table and reports the
 * differences as text, without changing any metadata. A single pass over all table metadata takes
 * each base field and looks up the field of the same name in the extension. Two check helpers and
 * a final comparison then append messages to a shared pair of lists. Annotation mismatches, a
 * missing validated base field, and a validated base field typed String in the extension go to the
 * first list, and every other mismatch goes to the second.
 */
namespace DataLayer.MetadataPatches
{
    using MetaDataDefinition.Revisions.R1;
    using MetaDataDefinition.Revisions.R1.ReadOnly;
    using Newtonsoft.Json;
    using ServiceManager.DataLayer.Metadata.Common;
    using ServiceManager.DataLayer.Shared.Contract.Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ISessionContext = global::DataLayer.ISessionContext;

    internal static class ExtensionObjectFieldPatch
    {
        internal static Tuple<List<string>, List<string>> Analyze(ISessionContext sessionContext)
        {
            return AnalyzeExtensionObjectFieldsMeta(sessionContext);
        }

        private static Tuple<List<string>, List<string>> AnalyzeExtensionObjectFieldsMeta(ISessionContext sessionContext)
        {
            var patchResult = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());

            // Cast assumes every item returned is the concrete TableMetaData, because the
            // comparisons below need FieldMetaData's Clone and settable properties; an item of any
            // other type throws InvalidCastException when the sequence is enumerated.
            var allTables = Meta.Readonly.GetAll<ITableMetaData>(sessionContext).Cast<TableMetaData>();
            foreach (var tableMeta in allTables.Where(t => t.ObjectType == ObjectType.Extension))
            {
                // The base table is looked up by TableRef in the same set. An extension whose
                // GroupBaseTableRef matches no table is reported once in the second list, and its
                // fields are not compared.
                var baseTableMeta = allTables.FirstOrDefault(t => t.TableRef == tableMeta.GroupBaseTableRef());
                if (baseTableMeta == null)
                {
                    patchResult.Item2.Add($"The base businsess object {tableMeta.GroupBaseTableRef()} does not exist.");
                    continue;
                }

                // Only the fields of the base table are walked, so a field that exists only in the
                // extension is never reported.
                foreach (var baseFieldMeta in baseTableMeta.Fields.Values)
                {
                    if (tableMeta.Fields.TryGetValue(baseFieldMeta.FieldName, out var fieldMeta))
                    {
                        // Fields that are equal as a whole produce no messages; the detailed
                        // checks below run only when something differs.
                        if (!baseFieldMeta.Equals(fieldMeta))
                        {
                            CheckAnnotationsEquality(baseFieldMeta, fieldMeta, baseTableMeta, tableMeta, patchResult);

                            CheckFieldTypesEquality(baseFieldMeta, fieldMeta, baseTableMeta, tableMeta, patchResult);

                            // Both clones get the same Annotations and FieldType, so the Equals
                            // below compares only the remaining properties and does not repeat
                            // what the two checks above already reported. Example: fields that
                            // differ only in FieldType yield one FieldType message and nothing
                            // here.
                            var baseFiledMetaClone = (FieldMetaData)baseFieldMeta.Clone();
                            var fiedMetaClone = (FieldMetaData)fieldMeta.Clone();
                            baseFiledMetaClone.Annotations = null;
                            baseFiledMetaClone.FieldType = FieldType.String;
                            fiedMetaClone.Annotations = null;
                            fiedMetaClone.FieldType = FieldType.String;
                            if (!baseFiledMetaClone.Equals(fiedMetaClone))
                            {
                                patchResult.Item2.Add($"Fields do not match:\n\tField: {baseFiledMetaClone.FieldName}\n\tBase object: {baseTableMeta.TableName}\n\tExtension object: {tableMeta.DesignerName}");
                            }
                        }
                    }
                    else
                    {
                        // A missing field goes to the first list when the base field is a
                        // validated field and to the second list otherwise; the text is the same
                        // in both cases.
                        if (baseFieldMeta.IsValidatedField())
                        {
                            patchResult.Item1.Add($"The extension object does not contain a field of base object:\n\tField: {baseFieldMeta.FieldName}\n\tBase object: {baseTableMeta.TableName}\n\tExtension object: {tableMeta.DesignerName}");
                        }
                        else
                        {
                            patchResult.Item2.Add($"The extension object does not contain a field of base object:\n\tField: {baseFieldMeta.FieldName}\n\tBase object: {baseTableMeta.TableName}\n\tExtension object: {tableMeta.DesignerName}");
                        }
                    }
                }
            }

            return patchResult;
        }

        private static bool CheckAnnotationsEquality(
            FieldMetaData baseFieldMeta,
            FieldMetaData fieldMeta,
            ITableMetaData baseTableMeta,
            ITableMetaData tableMeta,
            Tuple<List<string>, List<string>> patchResult)
        {
            bool isValid = true;
            // Reference equality covers the case where both sides are null or both point at the
            // same collection, and treats it as a match.
            if (baseFieldMeta.Annotations != fieldMeta.Annotations)
            {
                // A null on either side, a different count, or a base annotation absent from the
                // extension counts as a mismatch. Except works on distinct elements, so with equal
                // counts two collections holding the same distinct items in another order or
                // multiplicity pass. The returned flag is false only when a message was added.
                if (baseFieldMeta.Annotations == null ||
                    fieldMeta.Annotations == null ||
                    baseFieldMeta.Annotations.Count != fieldMeta.Annotations.Count ||
                    baseFieldMeta.Annotations.Except(fieldMeta.Annotations).Any())
                {
                    patchResult.Item1.Add($"The Annotations property does not match property of base object:\n\tField: {baseFieldMeta.FieldName}\n\tBase object: {baseTableMeta.TableName}\n\tExtension object: {tableMeta.DesignerName}");
                    isValid = false;
                }
            }

            return isValid;
        }

        private static bool CheckFieldTypesEquality(
            FieldMetaData baseFieldMeta,
            FieldMetaData fieldMeta,
            ITableMetaData baseTableMeta,
            ITableMetaData tableMeta,
            Tuple<List<string>, List<string>> patchResult)
        {
            bool isValid = true;
            // Example: a validated base field that is String in the extension goes to the first
            // list. The same base field with any other differing type, or a non-validated base
            // field with any differing type, goes to the second list.
            if (baseFieldMeta.FieldType != fieldMeta.FieldType)
            {
                string message = $"The FieldType property does not match property of base object:\n\tField: {baseFieldMeta.FieldName}\n\tFieldType of base object field: {baseFieldMeta.FieldType}\n\tFieldType of extension object field: {fieldMeta.FieldType}\n\tBase object: {baseTableMeta.TableName}\n\tExtension object: {tableMeta.DesignerName}";
                if (baseFieldMeta.IsValidatedField() && fieldMeta.FieldType == FieldType.String)
                {
                    patchResult.Item1.Add(message);
                }
                else
                {
                    patchResult.Item2.Add(message);
                }

                isValid = false;
            }

            return isValid;
        }
    }
}
