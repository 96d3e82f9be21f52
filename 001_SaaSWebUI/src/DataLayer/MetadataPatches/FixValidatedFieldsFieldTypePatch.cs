/*
 * Repairs the field types of validated fields across business object and extension tables, then
 * saves the tables it changed. Apply first stamps the session context with a transaction id, and
 * then one pass visits each table. Validated-field names that have no matching field are removed.
 * Fields not yet typed as validated are retyped together with their '_Valid' companion, and this
 * happens first on the group base table when the base also lists the field as validated. Changed
 * tables are collected in two dictionaries keyed by TableRef and written through Meta.Writable
 * after the pass. The first result list holds skipped updates, and the second holds exceptions and
 * save failures.
 */
namespace DataLayer.MetadataPatches
{
    using MetaDataDefinition.Revisions.R1;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ISessionContext = global::DataLayer.ISessionContext;

    internal static class FixValidatedFieldsFieldTypePatch
    {
        /// <summary>
        /// Метод, отвечающий за применение патча.
        /// </summary>
        /// <param name="sessionContext">Контекст.</param>
        /// <returns>Список сообщений об ошибках.</returns>
        public static Tuple<List<string>, List<string>> Apply(ISessionContext sessionContext)
        {
            // ChangeLogger receives the context through an 'as' cast, so a context that does not
            // implement ISessionContextEx is passed as null.
            ChangeLogger.SetTxIdInSessionContext(sessionContext as ISessionContextEx);
            return FixValidatedFieldsFieldType(sessionContext, new SimpleLogger());
        }

        private static Tuple<List<string>, List<string>> FixValidatedFieldsFieldType(ISessionContext sessionContext, SimpleLogger logger)
        {
            var patchResult = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            try
            {
                var metas = Meta.Readonly.GetAll<TableMetaData>(sessionContext);

                var updatedBaseTableMetasDictionary = new Dictionary<string, TableMetaData>();
                var updatedValidatedTableMetasDictionary = new Dictionary<string, TableMetaData>();
                // Only business objects and extensions are visited; tables of any other object
                // type keep their metadata untouched.
                foreach (var tableMeta in metas.Where(w => w.ObjectType == ObjectType.BusinessObject || w.ObjectType == ObjectType.Extension))
                {
                    // For a group member, the base table is taken from the updated-base dictionary
                    // when an earlier member already changed it. Later members therefore see and
                    // extend those changes on the same instance instead of rereading the stored
                    // version. Non-members get null and are retyped on their own.
                    var baseTableMeta = tableMeta.IsGroupMember() ? updatedBaseTableMetasDictionary.ContainsKey(tableMeta.GroupBaseTableRef()) ? updatedBaseTableMetasDictionary[tableMeta.GroupBaseTableRef()] : Meta.Readonly.Get<TableMetaData>(tableMeta.GroupBaseTableRef(), sessionContext) : null;
                    bool isBaseMetaUpdated = false;
                    bool isMetaUpdated = false;
                    var removedValidatedFields = new List<string>();
                    foreach (var validatedFieldName in tableMeta.ValidatedFields.Keys)
                    {
                        if (!tableMeta.Fields.TryGetValue(validatedFieldName, out FieldMetaData validatedFieldMeta))
                        {
                            // Names are only collected here, because removing from ValidatedFields
                            // while its Keys are being enumerated would change the collection
                            // under the loop; the removal happens after the loop.
                            removedValidatedFields.Add(validatedFieldName);
                        }
                        else
                        {
                            // Fields that already report IsValidatedField need no work; only the
                            // remaining fields are retyped.
                            if (!validatedFieldMeta.IsValidatedField())
                            {
                                // When the base table has a field of the same name, the extension
                                // is retyped only in step with the base. The base must list the
                                // field as validated and must have the companion field; otherwise
                                // the first list records why the update was skipped and neither
                                // field changes.
                                if (baseTableMeta != null && baseTableMeta.Fields.TryGetValue(validatedFieldName, out FieldMetaData baseFieldMeta))
                                {
                                    if (baseTableMeta.ValidatedFields.ContainsKey(validatedFieldName))
                                    {
                                        bool isBaseFieldUpdated = UpdateFieldType(baseTableMeta, baseFieldMeta);
                                        isBaseMetaUpdated |= isBaseFieldUpdated;
                                        if (isBaseFieldUpdated)
                                        {
                                            // The extension is retyped only after the base
                                            // succeeded. Its own result is OR-ed in, so a missing
                                            // companion on the extension leaves isMetaUpdated as
                                            // it was.
                                            isMetaUpdated |= UpdateFieldType(tableMeta, validatedFieldMeta);
                                        }
                                        else
                                        {
                                            patchResult.Item1.Add($"Skiiped updated because business object '{tableMeta.TableRef}' has field '{validatedFieldMeta.FieldName}' which is validated but business object '{baseTableMeta.TableRef}' do not have field {baseFieldMeta.ValidatedIdFieldName()}.");
                                        }
                                    }
                                    else
                                    {
                                        patchResult.Item1.Add($"Skipped update because business object '{tableMeta.TableRef}' has field '{validatedFieldMeta.FieldName}' which is validated but it is not included in business object '{baseTableMeta.TableRef}'.");
                                    }
                                }
                                else
                                {
                                    // With no base table, or with a base that lacks this field,
                                    // the table's own field is retyped independently.
                                    isMetaUpdated |= UpdateFieldType(tableMeta, validatedFieldMeta);
                                }
                            }
                        }
                    }

                    foreach (var validatedFieldName in removedValidatedFields)
                    {
                        tableMeta.ValidatedFields.Remove(validatedFieldName);
                        // Each removed name marks the table as changed, so the table is saved even
                        // when no field type changed.
                        isMetaUpdated = true;
                    }

                    if (isBaseMetaUpdated)
                    {
                        AddOrUpdate(updatedBaseTableMetasDictionary, baseTableMeta);
                    }

                    if (isMetaUpdated)
                    {
                        AddOrUpdate(updatedValidatedTableMetasDictionary, tableMeta);
                    }
                }

                // Business object and extension tables are saved before base tables. An exception
                // thrown anywhere before this point is caught below, so nothing is saved and the
                // full exception text lands in the second list.
                SaveBusinessObject(updatedValidatedTableMetasDictionary, sessionContext, patchResult);
                SaveBusinessObject(updatedBaseTableMetasDictionary, sessionContext, patchResult);
            }
            catch (Exception e)
            {
                patchResult.Item2.Add(e.ToString());
            }

            return patchResult;
        }

        private static bool UpdateFieldType(MetaDataDefinition.Revisions.R1.TableMetaData tableMetaData, MetaDataDefinition.Revisions.R1.FieldMetaData fieldMetaData)
        {
            // The companion field is named by appending '_Valid', so a field 'Status' looks up
            // 'Status_Valid'. Only when the companion exists are both types set, the field to
            // ValidatedDynamicLink and the companion to ValidatedField. Otherwise nothing changes
            // and the method returns false.
            string validIdFieldName = $"{fieldMetaData.FieldName}_Valid";
            if (tableMetaData.Fields.TryGetValue(validIdFieldName, out FieldMetaData validIdFieldMetaData))
            {
                fieldMetaData.FieldType = FieldType.ValidatedDynamicLink;
                validIdFieldMetaData.FieldType = FieldType.ValidatedField;
                return true;
            }

            return false;
        }

        private static void AddOrUpdate(Dictionary<string, TableMetaData> updatedDictionary, TableMetaData tableMetaData)
        {
            // Entries are keyed by TableRef, so a table changed through several group members is
            // stored once and the save writes the most recent instance.
            if (updatedDictionary.ContainsKey(tableMetaData.TableRef))
            {
                updatedDictionary[tableMetaData.TableRef] = tableMetaData;
            }
            else
            {
                updatedDictionary.Add(tableMetaData.TableRef, tableMetaData);
            }
        }

        private static void SaveBusinessObject(Dictionary<string, TableMetaData> updatedDictionary, ISessionContext sessionContext, Tuple<List<string>, List<string>> patchResult)
        {
            // Each table is saved on its own. A failure is recorded in the second list and the
            // remaining tables are still saved. The message interpolates the whole key/value pair,
            // which formats as '[key, value]'.
            foreach (var tableMetaDataKv in updatedDictionary)
            {
                try
                {
                    Meta.Writable.Update(tableMetaDataKv.Value, sessionContext);
                }
                catch (Exception e)
                {
                    patchResult.Item2.Add($"An error occurred while updating a business object {tableMetaDataKv}: {e.Message}.");
                }
            }
        }
    }
}
