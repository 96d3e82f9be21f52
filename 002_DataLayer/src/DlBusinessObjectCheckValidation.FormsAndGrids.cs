/*
 * Finds unused or broken forms and grids of one business object. GetAllUsedGridFormList gathers
 * the form, grid and layout names referenced by layouts and role desktops. CheckObjectFormsFields
 * and CheckObjectGridsFields then walk the object's stored definitions. They report those that are
 * not owned and not in the used lists, and check the fields and expressions of the rest against
 * the object's table metadata. Results come back as MessageLog lists for the caller to merge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Dynamic;
using static DataLayer.QuerySyntax;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using JsonDictionary = System.Collections.Generic.Dictionary<string, dynamic>;
using JsonList = System.Collections.Generic.List<dynamic>;
using JsonReadWrite;
using System.Data;

namespace DataLayer
{
    public partial class DlBusinessObjectCheckValidation : IValidator
    {
        //This method search all forms and grids that are used in grids/views
        // it also search all used forms and grids in layouts and roles.
        static void GetAllUsedGridFormList(ISessionContext context, out IList<string> usedForms, out IList<string> usedGrids, out IList<string> usedLayouts)
        {
            // One connection serves both the layout load and the role-desktop query below.
            using(var conn = new Connection(context))
            {
                var metaDatas = Meta.Readonly.GetAll<ILayoutMetaData>(context,conn); 
                usedForms = new List<string>();
                usedGrids = _hardCodedUsedGrids.ToList();
                usedLayouts = new List<string>();
                // Each layout contributes grids and preview forms (the single PreviewFormName and
                // each PreviewForms entry) from list views. Form views add main forms, child-panel
                // main forms and child-panel grids, and modal forms add creation and edit forms.
                // Union drops duplicates each time a list is rebuilt.
                foreach (var metaData in metaDatas)
                {
                    //  bring all forms or grids used in grids/views
                    
                    var listViews = metaData.Views.Where(t => t is IListViewMetaData).Cast<IListViewMetaData>().ToList();
                    // GridName is taken from every list view as it is, whereas the child-panel
                    // grids below skip null or empty names.
                    var usedGridsInViews = listViews.Select(s => s.GridName).ToList();
                    var usedFormsInViews = listViews.Where(w => w.PreviewFormName != null).Select(s => s.PreviewFormName).ToList();
                    var usedFormsInViews2 = listViews.Where(w => w.PreviewForms != null).SelectMany(gView => gView.PreviewForms, (gView,pForm) => pForm.Form).ToList();

                    var formViews = metaData.Views.Where(t => t is IFormViewMetaData).Cast<IFormViewMetaData>().ToList();
                    var usedFormsInFormViews = formViews.Select(s => s.MainFormName).ToList();
                    // Panels with null MainForms are skipped, and each remaining panel adds every
                    // value of its MainForms dictionary.
                    var usedFormsInParentPanelViews = formViews.SelectMany(formView => formView.ChildPanels, (formView, childPanel) => new { formView,childPanel})
                                                            .Where(a=> a.childPanel.MainForms!=null).SelectMany(a=>a.childPanel.MainForms.Values,(a, mForm)=> mForm).ToList();
                    var usedGridsInParentPanelViews = formViews.SelectMany(formView => formView.ChildPanels, (formView, childPanel) => new { formView, childPanel })
                                                                .Where(a=> !string.IsNullOrEmpty(a.childPanel.GridName)).Select(a=> a.childPanel.GridName).ToList();

                    if (metaData.ModalForms != null)
                    {
                        // Modal-form entries with a null value are skipped. CreationForm and
                        // EditForm are then taken without a null check of their own.
                        var usedFormsInLayout = metaData.ModalForms.Where(w=>w.Value != null).Select(s => s.Value.CreationForm).ToList();
                        var usedFormsInLayout2 = metaData.ModalForms.Where(w=>w.Value != null).Select(s => s.Value.EditForm).ToList();
                        usedForms = usedForms.Union(usedFormsInLayout).Union(usedFormsInLayout2).ToList();
                    }
                    usedForms = usedForms.Union(usedFormsInFormViews).Union(usedFormsInParentPanelViews).Union(usedFormsInViews).Union(usedFormsInViews2).ToList();
                    usedGrids = usedGrids.Union(usedGridsInViews).Union(usedGridsInParentPanelViews).ToList();
                
                }


                // Each role desktop adds the forms named by its self-service search sources and
                // the layouts opened by its object workspaces. Add is used here rather than Union,
                // so these names may repeat ones already collected.
                using (var query = new Query())
                {
                    query.AddTable("Bradalin_def_role_desktops");
                    query.AddFields("RoleId", "Definition");
                    query.Connection = conn;
                    foreach (var record in query)
                    {                       
                        string jsonConfig = record.tf["Definition"].GetString();

                        // Any failure while reading one role's definition, such as bad JSON, a
                        // missing key or a wrong cast, is rethrown by the inner handlers and ends
                        // in the outer empty catch. That role's remaining workspaces are skipped,
                        // but names it added before the failure stay in the lists.
                        try
                        {
                            var roleWindowOptions = JsonSerializer.Instance.Deserialize<RoleWindowOptions>(jsonConfig);
                            foreach (var workSpace in roleWindowOptions.Workspaces)
                            {                                
                                if (workSpace.workspaceType == "SelfServiceSearch")
                                {
                                    try
                                    {                                      
                                        // The form name is read along universalSearch, then each
                                        // entry of SearchSources, then its SourceConfig, then
                                        // FormName.
                                        var ssssoptions = JsonObject.JsonToDictionary(workSpace.jsonConfig);
                                        var uni = (JsonDictionary)ssssoptions["universalSearch"];
                                        var sss = (IList<object>)uni["SearchSources"];
                                        foreach (var source in sss)
                                        {
                                            var sourceObj = (JsonDictionary)((JsonDictionary)source)["SourceConfig"];
                                            usedForms.Add(sourceObj["FormName"].ToString());
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        throw;
                                    }

                                }
                                else if (workSpace.workspaceType == "ObjectWorkspace")
                                {                                  
                                    try
                                    {
                                        var options = JsonObject.JsonToDictionary(workSpace.jsonConfig);
                                        // usedLayouts is filled only here, from each
                                        // ObjectWorkspace's "layout" option.
                                        usedLayouts.Add(options["layout"].ToString());
                                    }
                                    catch (Exception)
                                    {
                                        throw;
                                    }
                                }
                            }
                        }
                        catch
                        { }
                    }
                }
            }

        }

        /// <summary>
        /// Handles each form stored for boRef in the schema, ordered by name. It logs JSON-shape
        /// and grid-relation problems, then reports the form as unused when it is not owned and its
        /// name is not in usedForms. Otherwise it checks every field each control refers to. An
        /// exception in the deserialize-and-check block becomes one CheckObjectFormsFields2 message
        /// for that form, and the loop moves on.
        /// </summary>
        private List<MessageLog> CheckObjectFormsFields(ISessionContext context, ITableMetaData tableMetaData, string schema, IList<string> usedForms)
        {
            string boRef = tableMetaData.TableRef;
            var logs = new List<MessageLog>();                                        
            using (var query = new Query())
            {
                query.AddTable(new Table("Bradalin_def_forms", "t", schema));                
                query.AddWhere(r => r.tf["TableRef"] == (DataValue)boRef);
                query.AddFields("t.Name", "t.Definition");
                query.AddOrderBy(r => r.tf["t.Name"]);
                using (var conn = new Connection(context))
                {
                    query.Connection = conn;
                    foreach (var record in query)
                    {
                        string name = record.tf["t.Name"].GetString();
                        string jsonConfig = record.tf["t.Definition"].GetString();
                        // Both checks run before ownership is known, so unused forms still receive
                        // their JSON and grid-relation messages.
                        logs.AddRange(VerifyJson<FormMetaData>(name, jsonConfig, MetaDataTypeEnum.Form, MetadataSubTypeEnum.JsonSerialization, "Bradalin_def_forms", "Bradalin_def_forms"));
                        logs.AddRange(CheckGridRelation(jsonConfig,context,conn));
                        try
                        {                            
                            var formMetaData = JsonObject.JsonToObject<FormMetaData>(jsonConfig);
                            if (!formMetaData.IsBradalinOwned && !usedForms.Contains(name))
                            {
                                // If the unused form is the table's modal form (name matched
                                // case-insensitively), the message names the object by boRef. Any
                                // other form uses the schema-qualified table name, for example
                                // "dbo.Orders".
                                string detailedBOInfo = tableMetaData.ModalForm != null && tableMetaData.ModalForm.Equals(name, StringComparison.InvariantCultureIgnoreCase) ? boRef : BOInfo(tableMetaData.Name, schema, conn);
                                logs.Add(new MessageLog
                                {
                                    BORef = boRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Form,
                                    MetadataSubType = MetadataSubTypeEnum.Reference,
                                    TableName = "Bradalin_def_forms",
                                    TableIdValue = name,
                                    ExceptionMessageEnum = MessageEnum.UnusedForm,
                                    ReplacementValues = new MessageParameters() { { "0", name }, { "1", boRef }, { "2", detailedBOInfo } }
                                });
                                continue;
                            }
                            else
                            {
                                foreach (var control in formMetaData.Controls.Values)
                                {
                                    // A new set per control means a field used twice in one
                                    // control is checked once. A field shared by two controls is
                                    // checked, and may be logged, once for each.
                                    HashSet<string> fieldRefs = new HashSet<string>();
                                    control.AllFields(fieldRefs);
                                    foreach (string fieldRef in fieldRefs)
                                    {
                                        // A non-empty result is the reason the field reference
                                        // fails, and it is carried into the message as parameter
                                        // "2".
                                        string exceptionMessage = CheckTableFieldExists(tableMetaData, fieldRef, true, context, false);
                                        if (!string.IsNullOrEmpty(exceptionMessage))
                                        {
                                            logs.Add(new MessageLog
                                            {
                                                BORef = boRef,
                                                BatchMode = BatchModeEnum.MetaData,
                                                MetadataType = MetaDataTypeEnum.Form,
                                                MetadataSubType = MetadataSubTypeEnum.Fields,
                                                TableName = "Bradalin_def_forms",
                                                TableIdValue = name,
                                                JsonIdValue = fieldRef,
                                                ExceptionMessageEnum = MessageEnum.CheckObjectFormsFields,
                                                ReplacementValues = new MessageParameters() { { "0", boRef }, { "1", fieldRef }, { "2", exceptionMessage }, { "3", tableMetaData.GetType().ToString() }, { "4", formMetaData.Name } }
                                            });
                                        }
                                    }
                                }
                            }
                            
                        }
                        catch (Exception ex)
                        {                            
                            logs.Add(new MessageLog
                            {
                                BORef = boRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Form,
                                MetadataSubType = MetadataSubTypeEnum.Unknown,
                                TableName = "Bradalin_def_forms",
                                TableIdValue = name,
                                ExceptionMessageEnum = MessageEnum.CheckObjectFormsFields2,
                                ReplacementValues = new MessageParameters() { { "{Name}", record.tf["t.Name"] }, { "Message", ex.Message } }
                            });
                        }   


                    }
                }
            }
            return logs;
        }

        /// <summary>
        /// Works like the form check, but for each grid stored for boRef, ordered by name. It logs
        /// JSON-shape problems and skips grids that fail to deserialize, then reports unused ones.
        /// For the rest it checks the grid condition, each column's field and style expression, and
        /// each join's right table and join condition.
        /// </summary>
        private  List<MessageLog> CheckObjectGridsFields(ISessionContext context, ITableMetaData tableMetaData, string schema, IList<string> usedGrids)
        {
            string boRef = tableMetaData.TableRef;
            var errors = new List<MessageLog>();            
            using (var query = new Query())
            {
                query.AddTable(new Table("Bradalin_def_grids", "t", schema));
                query.AddWhere(r => r.tf["TableRef"] == (DataValue)boRef);
                query.AddFields("t.Name", "t.Definition");
                query.AddOrderBy(r => r.tf["t.Name"]);
                using (var conn = new Connection(context))
                {
                    query.Connection = conn;
                    foreach (var record in query)
                    {
                        string name = record.tf["t.Name"].GetString();
                        string jsonConfig = record.tf["t.Definition"].GetString();
                        errors.AddRange(VerifyJson<GridMetaData>(name, jsonConfig, MetaDataTypeEnum.Grid, MetadataSubTypeEnum.JsonSerialization, "Bradalin_def_grids", "Bradalin_def_grids"));
                        GridMetaData gridDefinition;
                        try
                        {
                            // A grid that fails to deserialize here gets no further checks beyond
                            // what VerifyJson logged above.
                            gridDefinition = JsonObject.JsonToObject<GridMetaData>(jsonConfig);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        if (!gridDefinition.IsBradalinOwned && !usedGrids.Contains(name))
                        {
                            errors.Add(new MessageLog
                            {
                                BORef = boRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Grid,
                                MetadataSubType = MetadataSubTypeEnum.Reference,
                                TableName = "Bradalin_def_grids",
                                TableIdValue = name,
                                ExceptionMessageEnum = MessageEnum.UnusedGrid,
                                ReplacementValues = new MessageParameters() { { "0", name }, { "1", boRef } }
                            });
                            continue;
                        }

                        // This prepared message is handed to CheckExpression with the grid
                        // condition; this method does not add it to errors itself.
                        var gridErrorLog = new MessageLog
                            {
                                BORef = boRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Grid,
                                MetadataSubType = MetadataSubTypeEnum.Fields,
                                TableName = "Bradalin_def_grids",
                                TableIdValue = name,
                                ExceptionMessageEnum = MessageEnum.CheckExpressionMetaDataIsNull,
                                ReplacementValues = new MessageParameters() { { "0", gridDefinition.DisplayName } }
                            };
                        CheckExpression(tableMetaData, gridDefinition.Condition, gridErrorLog, null, context);
                        // Each column can get a missing-field message and also has its style
                        // expression checked with a message that names the column.
                        foreach (var col in gridDefinition.Columns)                        
                        {
                            var exceptionMessage = CheckTableFieldExists(tableMetaData, col.FieldRef, true, context, false);
                            if (!string.IsNullOrEmpty(exceptionMessage))
                            {
                                var log = new MessageLog
                                {
                                    BORef = boRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Grid,
                                    MetadataSubType = MetadataSubTypeEnum.Fields,
                                    TableName = "Bradalin_def_grids",
                                    TableIdValue = name,
                                    ExceptionMessageEnum = MessageEnum.CheckExpressionMetaDataIsNull2,
                                    ReplacementValues = new MessageParameters() { { "0", boRef }, { "1", col.FieldRef }, { "2", exceptionMessage }, { "3", gridDefinition.DisplayName } }
                                };
                                errors.Add(log);
                            }
                            var styleExpErrorLog = new MessageLog
                            {
                                BORef = boRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Grid,
                                MetadataSubType = MetadataSubTypeEnum.Fields,
                                TableName = "Bradalin_def_grids",
                                TableIdValue = name,
                                ExceptionMessageEnum = MessageEnum.CheckExpressionInvalidStyleExpressionField,
                                ReplacementValues = new MessageParameters() { { "0", gridDefinition.DisplayName }, { "1", col.Name } }
                            };
                            
                            CheckExpression(tableMetaData, col.StyleExpression, styleExpErrorLog, null, context);
                        }
                        if(gridDefinition.Joins != null){
                            foreach(var join in gridDefinition.Joins){                                
                                // The join's right table is resolved with _converterContext when
                                // it is set, otherwise with the session context.
                                var table = Meta.Readonly.Get<ITableMetaData>(join.RightTableRef, _converterContext ?? context);
                                if (table == null){
                                    errors.Add(new MessageLog
                                    {
                                        BORef = boRef,
                                        BatchMode = BatchModeEnum.MetaData,
                                        MetadataType = MetaDataTypeEnum.Grid,
                                        MetadataSubType = MetadataSubTypeEnum.Reference,
                                        TableName = "Bradalin_def_grids",
                                        TableIdValue = name,
                                        ExceptionMessageEnum = MessageEnum.TableNotfoundForGrid,
                                        ReplacementValues = new MessageParameters() { { "table", join.RightTableRef }, { "grid", gridDefinition.Name },{ "gridTable", tableMetaData.TableRef} }
                                    });
                                }else{
                                    var log = new MessageLog
                                    {
                                        BORef = boRef,
                                        BatchMode = BatchModeEnum.MetaData,
                                        MetadataType = MetaDataTypeEnum.Grid,
                                        MetadataSubType = MetadataSubTypeEnum.Fields,
                                        TableName = "Bradalin_def_grids",
                                        TableIdValue = name,
                                        ExceptionMessageEnum = MessageEnum.CheckExpressionInvalidJoinExpressionField,
                                        ReplacementValues = new MessageParameters() { { "0", gridDefinition.DisplayName } }
                                    };
                                    // Join conditions are checked against both the grid's own
                                    // table and the join's right table.
                                    CheckExpression(tableMetaData,join.Condition,log, table, context);
                                }
                            }
                        }

                    }
                }
            }
            return errors;
        }        

    }
}
