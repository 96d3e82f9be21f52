/*
 * Builds the data an admin form designer needs and moves metadata definitions to and from JSON
 * text. CreateFormDesignerData starts a new, unnamed form for a table, while GetFormDesignerData
 * loads an existing form and fills field trees for its table and for every table its link fields
 * point to. The Get*Json methods read metadata through Meta.Readonly and turn it into indented
 * text with FormatDefinition. UpdateJSONDef takes the same JSONDefinitionData shape back, picks a
 * deserializer by its Type string and writes the result through Meta.Writable. The only state kept
 * between calls is the static counter used to number new form names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Xml.Linq;

using SaaS.WebUI.Services;
using DataLayer;
using JsonReadWrite;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using System.Web.Script.Serialization;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Newtonsoft.Json;
using System.Globalization;
using Ninject;
using System.Diagnostics.CodeAnalysis;
using SaaS.WebUI.QuickActions;
using SaaS.WebUI.AdminUI.Share;

namespace SaaS.WebUI.AdminUI.Controllers
{
    [ExcludeFromCodeCoverage]
    public static partial class AdminUIController
    {
        /// <summary>
        /// Static, so one counter serves every request in the process. It starts at 1 so the first
        /// generated name is New(1).
        /// </summary>
        private static long m_nFormID = 1;

        /// <summary>
        /// Uses the caller's session context as given for every lookup, unlike GetFormDesignerData,
        /// which works on a language-reset clone. LastModified is set to DateTime.MinValue because
        /// the form has never been saved.
        /// </summary>
        public static FormDesignerData CreateFormDesignerData(string tableRef, ISessionContext SessionContext)
        {
            FormDesignerData result = new FormDesignerData();

            // Interlocked.Increment returns the new value, so subtracting 1 yields the value
            // before the increment: the first call moves 1 to 2 and names the form New(1), the
            // next moves 2 to 3 and names it New(2). The atomic increment keeps concurrent calls
            // from getting the same number.
            FormMetaData metaData = new FormMetaData()
            {
                LastModified = DateTime.MinValue.ToUniversalTime(),
                TableRef = tableRef,
                Name = "New(" + (System.Threading.Interlocked.Increment(ref m_nFormID) - 1).ToString(CultureInfo.InvariantCulture) + ")"
            };


            result.FormDef = new DesignerFormDef(SessionContext, metaData);
            result.TableDef = new TableOrRef();

            // The table's metadata is read here only to map link fields to the display names of
            // their target tables; the field tree below is built from the table reference itself.
            var tableMetaData = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(metaData.TableRef, SessionContext);
            //get link field table name
            FillLinkFieldTableDisplayNames(tableMetaData, result, SessionContext);

            FillFieldTreeData.FillFieldTree(metaData.TableRef, result.TableDef, true, null, SessionContext);
            return result;
        }

        /// <summary>
        /// Loads designer data for a saved form. The form, its table and the main field tree are
        /// read through a clone of the session with ResetLanguagePack called on it, while child
        /// objects and the link-table trees use the original sessionContext. If the form is not
        /// found, the result is returned with FormDef, TableDef and LinkTableDef unset.
        /// </summary>
        public static FormDesignerData GetFormDesignerData(string formRef, ISessionContext sessionContext)
        {
            FormDesignerData result = new FormDesignerData();

            // ResetLanguagePack is called on the clone rather than on sessionContext, so the
            // caller's context is not the object being reset.
            var sessionContextEx = (ISessionContextEx)((ICloneable)sessionContext).Clone();
            sessionContextEx.ResetLanguagePack();

            var formMd = Meta.Readonly.Get<IFormMetaData>(formRef, sessionContextEx);
            if (formMd != null)
            {
                result.FormDef = new DesignerFormDef(sessionContextEx, null, formMd, null, null, true);
                result.TableDef = new TableOrRef();

                var tableMd = Meta.Readonly.Get<ITableMetaData>(formMd.TableRef, sessionContextEx);
                FillLinkFieldTableDisplayNames(tableMd, result, sessionContextEx);

                FillFieldTreeData.FillFieldTree(formMd.TableRef, result.TableDef, true, null, sessionContextEx);
                result.TableDef.ChildObjects = QuickActionsController.GetChildObjects(formMd.TableRef, true, sessionContext);

                //link tables
                foreach (var field in tableMd.Fields.Values.Where(f => f.Link != null && f.Link.LinkTableRef != null))
                {
                    // LinkTableDef is created on the first link field and stays null when the
                    // table has none. The duplicate check sits in the else branch because a
                    // dictionary that was just created cannot hold the key yet. Later fields that
                    // point to a table already added are skipped, so two fields both linking to
                    // table T produce one entry for T.
                    if (result.LinkTableDef == null) result.LinkTableDef = new Dictionary<string, TableOrRef>();
                    else if (result.LinkTableDef.ContainsKey(field.Link.LinkTableRef)) continue;

                    var lnktbl = new TableOrRef();
                    FillFieldTreeData.FillFieldTree(field.Link.LinkTableRef, lnktbl, true, null, sessionContext);
                    lnktbl.ChildObjects = QuickActionsController.GetChildObjects(field.Link.LinkTableRef, true, sessionContext);
                    result.LinkTableDef.Add(field.Link.LinkTableRef, lnktbl);
                }
            }

            return result;
        }

        /// <summary>
        /// Despite the parameter name, formRef is looked up as table metadata. The method returns
        /// one three-element string array per field: name, display name and data type name. Fields
        /// are left out when their name ends in _Category, _Valid or _RecID (any case), when they
        /// are not stored, hidden from the UI, the primary key, or of type CreatedBy. If the table
        /// is not found, the result is an empty list.
        /// </summary>
        public static List<Array> GetObjectFields(string formRef, ISessionContext sessionContext)
        {
            var tableMd = Meta.Readonly.Get<ITableMetaData>(formRef, sessionContext);
            var lstItems = new List<Array>();
            if (tableMd != null)
            {
                lstItems.AddRange(tableMd.Fields.Values.
                    Where(field => !field.FieldName.EndsWith("_Category", StringComparison.InvariantCultureIgnoreCase) &&
                                   !field.FieldName.EndsWith("_Valid", StringComparison.InvariantCultureIgnoreCase) &&
                                   !field.FieldName.EndsWith("_RecID", StringComparison.InvariantCultureIgnoreCase) &&
                                   field.Stored && !field.HideFromUI && field.FieldName != tableMd.PrimaryKeyFieldRef &&
                                   field.DataType != DBDataType.CreatedBy).
                    Select(field => new[] { field.FieldName, field.DisplayName, field.DataType.ToString() }));
            }

            // Index 1 of each array is the display name, so the list is ordered by what the user
            // sees rather than by field name.
            return lstItems.OrderBy(p => p.GetValue(1)).ToList();
        }

        /// <summary>
        /// Rebuilds the map on every call, keyed by field name with the linked table's DesignerName
        /// as value. A link field whose target table cannot be read is simply left out of the map.
        /// </summary>
        private static void FillLinkFieldTableDisplayNames(ITableMetaData formTable, FormDesignerData result, ISessionContext sessionContext)
        {
            result.LinkFieldTableDisplayNames = new Dictionary<string, string>();
            //get link field table name
            foreach (var field in formTable.Fields.Values)
            {
                if (field.Link != null && field.Link.LinkTableRef != null)
                {
                    var table = Meta.Readonly.Get<ITableMetaData>(field.Link.LinkTableRef, sessionContext);
                    if (table != null)
                    {
                        result.LinkFieldTableDisplayNames.Add(field.FieldName, table.DesignerName);
                    }
                }
            }
        }

        /// <summary>Returns the JSON representation of the definition</summary>
        /// <param name="def">The object</param>
        public static string FormatDefinition(object def)
        {
            // Compact = false gives indented, multi-line output. The invariant-culture writer
            // keeps numbers and dates formatted the same way whatever the server culture.
            var sink = new TextWriterJsonSink
            {
                Compact = false,
                Writer = new System.IO.StringWriter(CultureInfo.InvariantCulture)
            };
            TypedObjectJsonSource.WriteTo(sink, def);
            // Turns each "\n" written by the sink into "\r\n" so the returned text uses Windows
            // line endings.
            return sink.Writer.ToString().Replace("\n", "\r\n");
        }

        /// <summary>Gets the form json definition</summary>
        /// <param name="name">The definition name</param>
        public static JSONDefinitionData GetFormJson(string name, ISessionContext sessionContext)
        {
            JSONDefinitionData data = new JSONDefinitionData();
            // The Type strings set by these getters ("form", "grid", "bolayout", "object",
            // "rules", "validationlist") are the same keys UpdateJSONDef switches on, so a
            // definition fetched here can be sent back unchanged.
            data.Type = "form";
            data.Name = name;

            var md = Meta.Readonly.Get<IFormMetaData>(name, sessionContext);

            data.Definition = FormatDefinition(md);

            return data;
        }

        /// <summary>Gets the grid json definition</summary>
        /// <param name="name">The definition name</param>
        public static JSONDefinitionData GetGridJson(string name, ISessionContext sessionContext)
        {
            JSONDefinitionData data = new JSONDefinitionData();
            data.Type = "grid";
            data.Name = name;

            var md = Meta.Readonly.Get<IGridMetaData>(name, sessionContext);

            data.Definition = FormatDefinition(md);

            return data;
        }

        /// <summary>Gets the business object layout json definition</summary>
        /// <param name="name">The definition name</param>
        public static JSONDefinitionData GetBOLayoutJson(string name, ISessionContext sessionContext)
        {
            JSONDefinitionData data = new JSONDefinitionData();
            data.Type = "bolayout";
            data.Name = name;

            var md = Meta.Readonly.Get<ILayoutMetaData>(name, sessionContext);

            data.Definition = FormatDefinition(md);

            return data;
        }

        /// <summary>Gets the business object json definition</summary>
        /// <param name="name">The definition name</param>
        public static JSONDefinitionData GetObjectJson(string name, ISessionContext sessionContext)
        {
            JSONDefinitionData data = new JSONDefinitionData();
            data.Type = "object";
            data.Name = name;

            var md = Meta.Readonly.Get<ITableMetaData>(name, sessionContext);

            data.Definition = FormatDefinition(md);

            return data;
        }

        /// <summary>Gets the rules json definition</summary>
        /// <param name="name">The definition name</param>
        public static JSONDefinitionData GetRulesJson(string name, ISessionContext sessionContext)
        {
            JSONDefinitionData data = new JSONDefinitionData();
            data.Type = "rules";
            data.Name = name;

            var md = Meta.Readonly.Get<IRuleMetaData>(name, sessionContext);

            data.Definition = FormatDefinition(md);

            return data;
        }

        /// <summary>Gets the validation list json definition</summary>
        /// <param name="id">The definition id</param>
        public static JSONDefinitionData GetValidationListJson(string id, ISessionContext sessionContext)
        {
            // Unlike the other getters, this one is keyed by id and takes Name from the list's
            // DisplayName. When no list is found, Name and Definition are left unset.
            JSONDefinitionData data = new JSONDefinitionData();
            data.Type = "validationlist";

            var md = Meta.Readonly.Get<IValidationListDefinition>(id, sessionContext);
            if (md != null)
            {
                data.Name = md.DisplayName;
                data.Definition = FormatDefinition(md);
            }
            return data;
        }

        /// <summary>Updates form definition</summary>
        /// <param name="data">The definition data</param>
        public static UpdateDefResponse UpdateJSONDef(JSONDefinitionData data, ISessionContext context)
        {
            // The response starts with ok = false. Each Validate* helper writes its error into
            // response.message through the out argument and returns null, which ends the call
            // early with that message. Exceptions thrown by Meta.Writable.Update are not caught
            // here and reach the caller. Only a successful write reaches the ok = true at the end.
            UpdateDefResponse response = new UpdateDefResponse { ok = false };

            switch (data.Type)
            {
                case "form":
                    FormMetaData md = ValidateJSONFormDef(data, out response.message);
                    if (md == null) return response;
                    Meta.Writable.Update(md, context);

                    break;
                case "grid":
                    GridMetaData md1 = ValidateJSONGridDef(data, out response.message);
                    if (md1 == null) return response;
                    Meta.Writable.Update(md1, context);
                    break;
                case "object":
                    {
                        Dictionary<string, Rel2MetaData> oldRel2;
                        TableMetaData tableMetaData = ValidateJSONObjectDef(data, out response.message, out oldRel2, context);
                        if (tableMetaData == null) return response;
                        Meta.Writable.Update(tableMetaData, context);
                        break;
                    }
                case "rules":
                    RuleMetaData md2 = ValidateJSONRuleDef(data, out response.message);
                    if (md2 == null) return response;
                    Meta.Writable.Update(md2, context);
                    break;
                case "bolayout":
                    LayoutMetaData md3 = ValidateJSONBOLayoutDef(data, out response.message);
                    if (md3 == null) return response;
                    Meta.Writable.Update(md3, context);
                    break;
                // Access policies and validation lists build and return their own responses, so
                // these cases skip the shared ok = true.
                case "accesspolicy":
                    return UpdateAccessPolicy(data, context);
                case "validationlist":
                    return UpdateValidationList(data, context);
                case "window":
                    RoleWindowOptions md4 = ValidateJSONWindowDef(data, out response.message);
                    if (md4 == null) return response;
                    Meta.Writable.Update(md4, context);
                    break;
                default:
                    // Any Type without a case, including a null Type or one in a different letter
                    // case, ends here with ok still false.
                    response.message = String.Format(CultureInfo.InvariantCulture, "updating {0}: not implemented", data.Type);
                    return response;
            }
            response.ok = true;
            return response;
        }

        /// <summary>Validates json window definition</summary>
        /// <param name="data">The definition data</param>
        /// <param name="message">Output: the error message if any</param>
        private static RoleWindowOptions ValidateJSONWindowDef(JSONDefinitionData data, out string message)
        {
            // Like the other Validate* helpers, this only checks that the text deserializes into
            // the target type. No further rules are checked, and any exception during parsing is
            // turned into a message instead of being thrown.
            message = null;

            RoleWindowOptions md;
            try
            {
                md = JsonObject.JsonToObject<RoleWindowOptions>(data.Definition);
            }
            catch (Exception ex)
            {
                message = String.Format(CultureInfo.InvariantCulture, "malformed json form definition: {0}", ex.Message);
                return null;
            }

            return md;
        }

        /// <summary>Validates json form definition</summary>
        /// <param name="data">The definition data</param>
        /// <param name="message">Output: the error message if any</param>
        private static FormMetaData ValidateJSONFormDef(JSONDefinitionData data, out string message)
        {
            message = null;

            FormMetaData md;
            try
            {
                md = JsonObject.JsonToObject<FormMetaData>(data.Definition);
            }
            catch (Exception ex)
            {
                message = String.Format(CultureInfo.InvariantCulture, "malformed json form definition: {0}", ex.Message);
                return null;
            }

            return md;
        }

        /// <summary>Validates json grid definition</summary>
        /// <param name="data">The definition data</param>
        /// <param name="message">Output: the error message if any</param>
        private static GridMetaData ValidateJSONGridDef(JSONDefinitionData data, out string message)
        {
            message = null;

            GridMetaData md;
            try
            {
                md = JsonObject.JsonToObject<GridMetaData>(data.Definition);
            }
            catch (Exception ex)
            {
                message = String.Format(CultureInfo.InvariantCulture, "malformed json form definition: {0}", ex.Message);
                return null;
            }

            return md;
        }

        /// <summary>Validates json business object definition</summary>
        /// <param name="data">The definition data</param>
        /// <param name="message">Output: the error message if any</param>
        /// <param name="oldRel2">The old rel2 object, to remove group members</param>
        private static TableMetaData ValidateJSONObjectDef(JSONDefinitionData data, out string message, out Dictionary<string, Rel2MetaData> oldRel2, ISessionContext context)
        {
            // After parsing, collects the table's Rel2 entries into a new dictionary returned
            // through oldRel2. For a table that belongs to a group, keys that the group table's
            // Rel2 also holds are removed, leaving only relationships the member defines itself.
            // Example: member Rel2 {A, B} and group Rel2 {A} give oldRel2 {B}.
            message = null;
            oldRel2 = null;

            TableMetaData tableMetaData;
            try
            {
                tableMetaData = JsonObject.JsonToObject<TableMetaData>(data.Definition);
            }
            catch (Exception ex)
            {
                message = String.Format(CultureInfo.InvariantCulture, "malformed json business object definition: {0}", ex.Message);
                return null;
            }

            // ToDictionary builds a new dictionary, so removing keys below does not change
            // tableMetaData.Rel2. It stays null when the definition has no Rel2.
            oldRel2 = tableMetaData.Rel2?.ToDictionary(r => r.Key, r => r.Value);
            if (tableMetaData.IsGroupMember())
            {

               var groupTableMetaData = Meta.Readonly.Get<ITableMetaData>(tableMetaData.GetGroupTableRef(), context);

               var removedFromGroup = new List<string>();
                foreach (var key in oldRel2.Keys)
                {
                    if (groupTableMetaData.Rel2.ContainsKey(key))
                    {
                        removedFromGroup.Add(key);
                    }
                }

                // Keys are gathered first and removed in a second loop because a dictionary cannot
                // be modified while its Keys collection is being enumerated.
                foreach (var key in removedFromGroup)
                {
                    oldRel2.Remove(key);
                }
            }

            return tableMetaData;
        }

        /// <summary>Validates json rule definition</summary>
        /// <param name="data">The definition data</param>
        /// <param name="message">Output: the error message if any</param>
        private static RuleMetaData ValidateJSONRuleDef(JSONDefinitionData data, out string message)
        {
            message = null;

            RuleMetaData md;
            try
            {
                md = JsonObject.JsonToObject<RuleMetaData>(data.Definition);
            }
            catch (Exception ex)
            {
                message = String.Format(CultureInfo.InvariantCulture, "malformed json form definition: {0}", ex.Message);
                return null;
            }

            return md;
        }

        /// <summary>Validates json Business Object layout definition</summary>
        /// <param name="data">The definition data</param>
        /// <param name="message">Output: the error message if any</param>
        private static LayoutMetaData ValidateJSONBOLayoutDef(JSONDefinitionData data, out string message)
        {
            message = null;

            LayoutMetaData md;
            try
            {
                md = JsonObject.JsonToObject<LayoutMetaData>(data.Definition);
            }
            catch (Exception ex)
            {
                message = String.Format(CultureInfo.InvariantCulture, "malformed json layout definition: {0}", ex.Message);
                return null;
            }

            return md;
        }

        /// <summary>Updates validation list</summary>
        /// <param name="data">The definition data</param>
        private static UpdateDefResponse UpdateValidationList(JSONDefinitionData data, ISessionContext context)
        {
            // Deserializes a validation list and writes it with Meta.Writable.Update. Malformed
            // JSON returns ok = false with a message; exceptions from the id lookup or the update
            // are not caught.
            UpdateDefResponse response = new UpdateDefResponse { ok = false };

            MetaDataDefinition.Revisions.R1.ValidationListDefinition def;
            try
            {
                def = JsonObject.JsonToObject<ValidationListDefinition>(data.Definition);
            }
            catch (Exception ex)
            {
                response.message = String.Format(CultureInfo.InvariantCulture, "malformed json validation list definition: {0}", ex.Message);
                return response;

            }

            //for new validation list just get recId from the new definition
            if (String.IsNullOrEmpty(def.Id))
            {
                // For a definition without an Id, RecId is taken from the first existing list
                // whose Name equals data.Name. First throws when no list has that name, so a list
                // with that name must already exist before this call.
                def.RecId = Meta.Readonly.GetAllBrief<IValidationListDefinitionBrief>(context).First(l => l.Name == data.Name).Id;
            }

            Meta.Writable.Update(def, context);

            response.ok = true;

            return response;
        }
    }
}
