/*
 * Builds and keeps the list of baseline item definitions for business objects under change
 * control, and produces the field and relationship picker rows for one item.
 * UpdateChangeControlObjectList reconciles the inherited BSLItemDefs list against all business
 * objects. It attaches per-table suggested fields read from the baseline suggestion table, then
 * sorts the list and inserts heading rows. GetObjectFieldList reads table metadata to list
 * selectable fields and related items, marking those already in the item's definition and those
 * suggested. The service loads the metadata into the inherited state before calling
 * UpdateChangeControlObjectList.
 */
namespace SaaS.WebUI.ConfigurationManagement
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Web.Script.Serialization;

    using HEAT.SelfService.Models.Services;
    using SaaS.WebUI.AdminUI.Controllers;
    using SaaS.WebUI.ControlInfo;
    using SaaS.WebUI.Services;

    using MetaDataDefinition;
    using MetaDataDefinition.Revisions.R1.ReadOnly;

    using DataLayer;

    /// <summary>
    /// Operation class, use to update baseline user define component
    /// </summary>
    public class BSLDefController : BSLDefControllerBase
    {
        /// <summary>
        /// Adds or refreshes an entry for each change-controlled, non-base object and removes the
        /// entries of all other objects, then sorts by table name and display name. Two placeholder
        /// rows with an empty TableRef act as group headings: "CI" at the top, and "CI Components"
        /// directly before the first FRS_CIComponent row if there is one.
        /// </summary>
        public void UpdateChangeControlObjectList(ISessionContext context)
        {
            IEnumerable<BriefBusinessObject> allBriefBO = AppDesignCtrl.GetBriefBusinessObjects(context);
            Dictionary<string, List<string>> userSuggestedFields = GetFieldsSuggestion(context);
            foreach (BriefBusinessObject bo in allBriefBO)
            {
                // Ids ending with '#' mark base objects, and those are removed even when they are
                // in change control.
                if (bo.IsInChangeControl && !IsBaseObject(bo.id))
                {
                    List<string> suggestedFields = new List<string>();
                    // FirstOrDefault on a dictionary returns a default pair with a null Value when
                    // the key is absent, which the null check below handles.
                    KeyValuePair<string, List<string>> suggestedFieldsByTableRef = userSuggestedFields.FirstOrDefault(r => r.Key == bo.id);
                    if (suggestedFieldsByTableRef.Value != null && suggestedFieldsByTableRef.Value.Count > 0)
                    {
                        suggestedFields = suggestedFieldsByTableRef.Value;
                    }

                    if (!BSLItemDefs.Exists(item => item.TableRef == bo.id))
                    {
                        // The table name is the id up to the first '#', so "CI#Server" gives "CI".
                        // An id without '#' makes Substring throw.
                        BSLItemDef newItem = new BSLItemDef { RecId = "", DisplayName = bo.displayName, TableName = bo.id.Substring(0, bo.id.IndexOf('#')), TableRef = bo.id, BSLFieldsDef = new List<BSLFieldDef>(), BSLRelationsDef = new List<BSLRelationshipDef>() };
                        newItem.SuggestedFields = suggestedFields;
                        BSLItemDefs.Add(newItem);
                    }
                    else
                    {
                        BSLItemDef newItem = BSLItemDefs.Find(item => item.TableRef == bo.id);
                        newItem.SuggestedFields = suggestedFields;
                        newItem.DisplayName = bo.displayName;
                    }
                }
                else
                {
                    if (BSLItemDefs.Exists(item => item.TableRef == bo.id))
                    {
                        // Single expects at most one entry per TableRef.
                        BSLItemDef objectToRemove = BSLItemDefs.Single(item => item.TableRef == bo.id);
                        BSLItemDefs.Remove(objectToRemove);
                    }
                }
            }

            IOrderedEnumerable<BSLItemDef> items = BSLItemDefs.OrderBy(p => p.TableName).ThenBy(p => p.DisplayName);
            // Headings are added only after sorting, so the sort cannot move them out of place.
            string emptyValue = S._S("CI Components");
            BSLItemDefs = items.ToList();
            BSLItemDef empty = new BSLItemDef { RecId = "", DisplayName = emptyValue, TableName = "", TableRef = "", BSLFieldsDef = new List<BSLFieldDef>(), BSLRelationsDef = new List<BSLRelationshipDef>() };
            if(BSLItemDefs.Exists(item => item.TableName == "FRS_CIComponent"))
            {
                // Inserting at the index of the first component row puts the heading directly
                // above it.
                BSLItemDefs.Insert(BSLItemDefs.IndexOf(BSLItemDefs.Find(item => item.TableName == "FRS_CIComponent")), empty);
            }
            emptyValue = S._S("CI");
            empty = new BSLItemDef { RecId = "", DisplayName = emptyValue, TableName = "", TableRef = "", BSLFieldsDef = new List<BSLFieldDef>(), BSLRelationsDef = new List<BSLRelationshipDef>() };
            BSLItemDefs.Insert(0, empty);
            return;
        }

        /// <summary>
        /// Reads every row of Frs_def_BaselineSuggestion and maps TableRef to the list parsed from
        /// the JSON array in FieldsSuggestion. Rows with empty JSON are skipped. Dictionary.Add
        /// throws if two rows share a TableRef.
        /// </summary>
        private Dictionary<string, List<string>> GetFieldsSuggestion(ISessionContext context)
        {
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            Query query = new Query();
            query.AddTable(new QuerySyntax.Table("Frs_def_BaselineSuggestion", null, null, null, null));
            query.AddFields("TableRef", "FieldsSuggestion");
            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
            // The connection is attached to the query so enumeration can use it, and it is
            // disposed when the loop ends.
            using (IConnection connection = query.Connection = new Connection(context))
            {
                foreach (Record record in query)
                {
                    string tableRef = record.tf["TableRef"].GetString();
                    string fieldsJSON = record.tf["FieldsSuggestion"].GetString();
                    if (!string.IsNullOrEmpty(fieldsJSON))
                    {
                        List<string> suggestedFields = javaScriptSerializer.Deserialize<List<string>>(fieldsJSON);
                        result.Add(tableRef, suggestedFields);
                    }
                }
            }

            return result;
        }

        private bool IsBaseObject(string tableRef)
        {
            return tableRef.EndsWith("#");
        }

        /// <summary>
        /// Returns a flat list made of a header row, then the qualifying fields ordered by display
        /// name, then, except for CI component items, a "Related Items" header with one row per
        /// related object in the list. Select shows whether the item's saved definition already
        /// holds the entry. Fields take DefaultSelection from the suggestions, while relationships
        /// always get true.
        /// </summary>
        public GenericResult GetObjectFieldList(BSLItemDef BslItem, List<BSLItemDef> items, ISessionContext context)
        {
            ITableMetaData TMD = Meta.Readonly.Get<ITableMetaData>(BslItem.TableRef, context, null);

            List<ChangeControlFieldDef> fieldsDef = new List<ChangeControlFieldDef>();
            fieldsDef.Add(new ChangeControlFieldDef(S._S("Properties of ") + TMD.DisplayName, "", "", "", "", true));
            foreach (KeyValuePair<string, IFieldMetaData> pair in TMD.Fields.OrderBy(r => r.Value.DisplayName))
            {
                string FieldName = pair.Value.FieldName;
                // Only stored, visible, non-link, non-internal fields qualify. Status is excluded
                // here because the branch below adds it whatever its flags are.
                if (FieldName != "Status" && pair.Value.Stored && !pair.Value.HideFromUI && pair.Value.Link == null && !pair.Value.IsInternal)
                {
                    // Binary and large-object fields are never offered.
                    if (pair.Value.DataType != DBDataType.ByteA && pair.Value.DataType != DBDataType.Lob)
                    {
                        if (!FieldName.EndsWith("_Valid", StringComparison.InvariantCultureIgnoreCase)
                            && !FieldName.EndsWith("_RecID", StringComparison.InvariantCultureIgnoreCase)
                            && !FieldName.EndsWith("_Category", StringComparison.InvariantCultureIgnoreCase))
                        {
                            ChangeControlFieldDef cf = new ChangeControlFieldDef("", "Field", pair.Value.FieldName, pair.Value.DisplayName, pair.Value.DisplayName);
                            if (BslItem.BSLFieldsDef.Exists(item => item.Name == pair.Value.FieldName))
                            {
                                cf.Select = true;
                            }
                            else
                            {
                                cf.Select = false;
                            }
                            cf.DefaultSelection = GetDefaultSelection(BslItem.SuggestedFields, pair.Value.FieldName);
                            fieldsDef.Add(cf);
                        }
                    }
                }
                // Status is always offered, even when it is hidden or not stored.
                if (FieldName.Equals("Status"))
                {
                    ChangeControlFieldDef cf = new ChangeControlFieldDef("", "Field", pair.Value.FieldName, pair.Value.DisplayName, pair.Value.DisplayName);
                    if (BslItem.BSLFieldsDef.Exists(item => item.Name == pair.Value.FieldName))
                    {
                        cf.Select = true;
                    }
                    else
                    {
                        cf.Select = false;
                    }
                    cf.DefaultSelection = GetDefaultSelection(BslItem.SuggestedFields, pair.Value.FieldName);
                    fieldsDef.Add(cf);
                }
            }
            // Replaces the inherited list with the caller's items before relationships are
            // resolved against them.
            BSLItemDefs = items;
            // Tracks TableRefs already emitted, so a related object reached through several
            // relationships appears only once.
            System.Collections.ArrayList relatedTablesAddedInRelations = new System.Collections.ArrayList();

            if (BslItem.TableName != "FRS_CIComponent")
            {
                fieldsDef.Add(new ChangeControlFieldDef(S._S("Related Items"), "", "", "", "", true));
                foreach (IRel2MetaData rel in TMD.Rel2.Values)
                {
                    // A relationship whose target TableRef is in the list gives one row. Otherwise
                    // the target with '#' removed is matched against the items, and each matching
                    // TableRef returned is added.
                    if (isTableRefExist(rel.TableRefThere))
                    {
                        BSLItemDef relatedBO = items.First(r => r.TableRef == rel.TableRefThere);
                        if (!relatedTablesAddedInRelations.Contains(relatedBO.TableRef))
                        {
                            relatedTablesAddedInRelations.Add(relatedBO.TableRef);
                            // The last argument is the table part of the TableRef, up to the first
                            // '#'.
                            ChangeControlFieldDef rltDef = new ChangeControlFieldDef("", "Relationship", relatedBO.TableRef, relatedBO.DisplayName, relatedBO.TableRef.Substring(0, relatedBO.TableRef.IndexOf('#')));
                            if (BslItem.BSLRelationsDef != null)
                            {
                                if (BslItem.BSLRelationsDef.Exists(item => item.Name == relatedBO.TableRef))
                                {
                                    rltDef.Select = true;
                                }

                            }
                            // Relationships are default-selected whether or not the suggestions
                            // name them.
                            rltDef.DefaultSelection = true;
                            fieldsDef.Add(rltDef);
                        }
                    }
                    else if (isTableExist(items, rel.TableRefThere.Replace("#", "")))
                    {
                        var objectsToAdd = getRelatedTableRef(items, rel.TableRefThere.Replace("#", ""));
                        foreach (string item in objectsToAdd)
                        {
                            BSLItemDef relatedBO = items.First(r => r.TableRef == item);
                            if (!relatedTablesAddedInRelations.Contains(relatedBO.TableRef))
                            {
                                relatedTablesAddedInRelations.Add(relatedBO.TableRef);
                                ChangeControlFieldDef rltDef = new ChangeControlFieldDef("", "Relationship", relatedBO.TableRef, relatedBO.DisplayName, relatedBO.TableRef.Substring(0, relatedBO.TableRef.IndexOf('#')));
                                if (BslItem.BSLRelationsDef != null)
                                {
                                    if (BslItem.BSLRelationsDef.Exists(item1 => item1.Name == relatedBO.TableRef))
                                    {
                                        rltDef.Select = true;
                                    }

                                }
                                rltDef.DefaultSelection = true;
                                fieldsDef.Add(rltDef);
                            }
                        }
                    }
                }
            }
            return new GenericResult { Code = 0, Data = new object[] { fieldsDef } };
        }

        /// <summary>
        /// Returns true only when suggestions exist and contain the name, so an empty list gives
        /// false. A null list throws on Count.
        /// </summary>
        private bool GetDefaultSelection(List<string> SuggestedFields, string Name)
        {
            bool isDefaultSelected = false;
            if (SuggestedFields.Count > 0)
            {
                isDefaultSelected = SuggestedFields.Contains(Name);
            }
            return isDefaultSelected;
        }

        /// <summary>
        /// Merges a new field selection with the saved one. A target entry matching a source entry
        /// on both Name and DisplayName is replaced by the saved object, which keeps its original
        /// CreatedDateTime. Other entries are stamped with today's UTC date. A null or empty target
        /// yields an empty list, dropping every saved entry.
        /// </summary>
        private List<BSLFieldDef> getUpdatedFields(List<BSLFieldDef> source, List<BSLFieldDef> target)
        {
            List<BSLFieldDef> updatedList = new List<BSLFieldDef>();
            if (target == null || target.Count == 0)
            {
                return updatedList;
            }
            foreach (var itemDef in target)
            {
                if (source != null && source.Exists(item => item.Name == itemDef.Name && item.DisplayName == itemDef.DisplayName))
                {
                    updatedList.Add(source.First(item => item.Name == itemDef.Name && item.DisplayName == itemDef.DisplayName));
                }
                else
                {
                    // ToShortDateString formats with the current culture, so the stored text
                    // depends on the server's culture.
                    itemDef.CreatedDateTime = DateTime.UtcNow.ToShortDateString();
                    updatedList.Add(itemDef);                        
                }
            }
            return updatedList;
        }

        /// <summary>
        /// Same merge as getUpdatedFields, applied to relationship definitions.
        /// </summary>
        private List<BSLRelationshipDef> getUpdatedRelations(List<BSLRelationshipDef> source, List<BSLRelationshipDef> target)
        {
            List<BSLRelationshipDef> updatedList = new List<BSLRelationshipDef>();
            if (target == null || target.Count == 0)
            {
                return updatedList;
            }
            foreach (var itemDef in target)
            {
                if (source != null && source.Exists(item => item.Name == itemDef.Name && item.DisplayName == itemDef.DisplayName))
                {
                    updatedList.Add(source.First(item => item.Name == itemDef.Name && item.DisplayName == itemDef.DisplayName));
                }
                else
                {
                    itemDef.CreatedDateTime = DateTime.UtcNow.ToShortDateString();
                    updatedList.Add(itemDef);                       
                }
            }
            return updatedList;
        }

    }
}
