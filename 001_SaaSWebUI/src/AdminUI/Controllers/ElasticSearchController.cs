/*
 * Prepares data for a search index from the Search Sources setup, and adds the business rules that
 * keep that index current. GetSearchSources runs first: it loads the configured search sources and
 * adds insert, update and delete script rules for each top-level source. It then checks the two
 * age global constants and merges the sources into one entry per table, keyed by TableRef.
 * GetESSearchItems then takes that dictionary, the age, and the knowledge-article age constant.
 * For each table it runs a query and turns every row into one ElasticSearchSearchItem holding the
 * field values and a last-modified timestamp.
 */
using ServiceManager.ElasticSearch;
using ServiceManager.ElasticSearch.Localization;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using DataLayer;
using DataLayer.Extensions;
using DataLayer.Html;
using DataLayer.Modularization;
using HEAT.ObjectMatching.Controllers;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.BusinessRules;
using SaaS.ComponentConfigDefinition;
using SaaS.WebUI.Exceptions;
using ObjectMatchingModels = HEAT.ObjectMatching.Models;


namespace SaaS.WebUI.AdminUI.Controllers
{
    /// <summary>
    /// For Elastic Search tab
    /// </summary>
    public partial class ElasticSearchController
    {
        /// <summary>
        /// Set once by the constructor. Both the business-rule helpers and GetESSearchItems use it,
        /// and GetESSearchItems opens its query connections with it, not with the context passed to
        /// GetSearchSources.
        /// </summary>
        private DataLayer.ISessionContext _sessionContext;
        /// <summary>
        /// Name of the global constant whose value becomes the age returned by GetSearchSources.
        /// </summary>
        private const string ElasticSearchGlobalConstant = "SearchIndexAge";
        /// <summary>
        /// Name of the global constant handed back as kbGlobalConstant. GetESSearchItems converts
        /// its Value to an int for each query.
        /// </summary>
        private const string ElasticSearchKBGlobalConstant = "KnowledgeArticleSearchAge";

        /// <summary>
        /// Rule names are formed as "[" + tableRef + "]" followed by one of these constants. The
        /// full name is how InsertBusinessRule tells whether a rule already exists.
        /// </summary>
        private const string InsertRuleName = "Triggered Action to add document in Search Index";
        private const string UpdateRuleName = "Triggered Action to update document in Search Index";
        private const string DeleteRuleName = "Triggered Action to delete document in Search Index";
        private const string ActionType = "Script";
        /// <summary>
        /// These are read from the application settings each time a controller instance is created.
        /// They become the ExecScript of the insert, update and delete rules.
        /// </summary>
        private string InsertScript = ConfigurationManager.AppSettings["ElasticSearchInsertScript"];
        private string UpdateScript = ConfigurationManager.AppSettings["ElasticSearchUpdateScript"];
        private string DeleteScript = ConfigurationManager.AppSettings["ElasticSearchDeleteScript"];
        private LogAccess _logAccess = new LogAccess();

        public ElasticSearchController(DataLayer.ISessionContext sessionContext)
        {
            _sessionContext = sessionContext;
        }
        /// <summary>
        /// To fetch the object setup in the Search Sources tile.
        /// </summary>
        /// <param name="context">Session Context</param>
        /// <param name="licensedFeaturesKnowledge">Licence for Knowledge</param>
        /// <param name="role">User Role</param>
        /// <returns>Dictionary of target tableRef and the search source</returns>
        public Dictionary<string, ObjectMatchingModels.SearchSource> GetSearchSources(DataLayer.ISessionContext context, bool licensedFeaturesKnowledge, string role, out int age, out GlobalConstant kbGlobalConstant)
        {
            // The knowledge licence and the role are passed through so that the set of
            // universal-search sources matches what that user would see.
            ObjectMatchingModels.ObjectMatching objectmatching = ObjectMatchingController.GetUniversalSearch(context, licensedFeaturesKnowledge, string.Empty, role);
            // Rules are added for the top-level sources only. Child sources, which
            // ProcessDuplicatesAndGroupObjects adds later, get no rules from this call.
            CreateBusinessRules(objectmatching.SearchSources);

            // to get the age of the data for storing in elastic search
            GlobalConstant globalConstant = GlobalConstants.getGlobalConstantByName(ElasticSearchGlobalConstant, context);
            // Assigned before the checks below, so when the age check throws, the caller never
            // receives this value.
            kbGlobalConstant = GlobalConstants.getGlobalConstantByName(ElasticSearchKBGlobalConstant, context);


            if (objectmatching == null)
            {
                _logAccess.LogError("ApplicationException", SubSystemID.ElasticSearch, LoggingContext.FromSessionContext(context), "Elastic Search Search Sources are not configured!!");
                throw new UserInterfaceException(S._E("Elastic Search Search Sources are not configured!!"));
            }

            // Both constants must exist. If either one is missing, the error is logged and a
            // UserInterfaceException is thrown, and age is never set.
            if (globalConstant == null || kbGlobalConstant == null)
            {
                _logAccess.LogError("ApplicationException", SubSystemID.ElasticSearch, LoggingContext.FromSessionContext(context), "Elastic Search Age is not configured!!");
                throw new UserInterfaceException(S._E("Elastic Search Age is not configured!!"));
            }
            // Duplicate tables are merged and disabled objects are removed before the dictionary
            // is returned.
            var updatedSearchSources = ProcessDuplicatesAndGroupObjects(objectmatching.SearchSources, context);
            // Convert.ToInt32 throws if the constant's Value is not numeric text. A null Value
            // becomes 0.
            age = Convert.ToInt32(globalConstant.Value);
            return updatedSearchSources;
        }

        /// <summary>
        ///  To fetch the data based on the source search.
        /// </summary>
        /// <param name="searchSources">dictionary of target tableRef and the search source</param>
        /// <param name="age">Global Constant for data age</param>
        /// <returns></returns>
        public List<ElasticSearchSearchItem> GetESSearchItems(Dictionary<string, ObjectMatchingModels.SearchSource> searchSources, int age, GlobalConstant kbGlobalConstant)
        {
            var elasticSearchQueryItems = new List<ElasticSearchSearchItem>();

            // This snapshot of every source is used inside the loop to load table metadata for all
            // sources, and the current target table is then chosen from it.
            var sources = searchSources.Values.ToList();
         
           try
            {
                

                foreach (var searchSource in searchSources)
                {
                    List<string> localizedFields;
                    // CreateQuery also returns the localized field names, which are passed to
                    // ProcessItemTranslations for each row of this source.
                    var query = CreateQuery(searchSource.Value, _sessionContext, age, Convert.ToInt32(kbGlobalConstant.Value), out localizedFields);
                    var targetTableRef = searchSource.Value.SourceConfig.TableRef;
                    var titleField = searchSource.Value.SourceConfig.TitleField;
                    var previewField = searchSource.Value.SourceConfig.PreviewField;
                    // A fresh connection is opened for each source and assigned to the query, so
                    // the rows are read on it. It is disposed once that source's rows have been
                    // read.
                    using (var connection = new Connection(_sessionContext))
                    {
                        query.Connection = connection;

                        var tables = sources
                            .Do(y => DataLayer.Meta.Readonly.Get<ITableMetaData>(y.SourceConfig.TableRef, _sessionContext, query.Connection))
                            .Select(t => (ITableMetaData)t).ToList();

                        // Every column is read as the first table's alias plus "." plus the field
                        // name, for example "t0.RecId" if the alias is "t0".
                        var sourceAlias = query.Tables.First().Alias;

                        // Single throws if no loaded table, or more than one, has the target
                        // TableRef. The catch below turns that into a UserInterfaceException.
                        var targetTable = tables.Single(t => t.TableRef == targetTableRef);

                        // To get the target table config
                        targetTable.Fields.TryGetValue(searchSource.Value.SourceConfig.TitleField, out var targetFieldConfig);
                        targetTable.Fields.TryGetValue(searchSource.Value.SourceConfig.PreviewField, out var targetPreviewConfig);

                        // Each row yields exactly one item, with the source table's columns stored
                        // under its TableRef.
                        foreach (var dataReader in query)


                        {
                            // Read as a string and parsed further down. That way a missing or
                            // unparsable value can fall back to CreatedDateTime.
                            string lastModDateTime = dataReader.tf[sourceAlias + ".LastModDateTime"].GetString();

                            var elasticSearchQueryItem = new ElasticSearchSearchItem
                            {
                                TableRef = targetTableRef,
                                ObjectId = dataReader.tf[sourceAlias + ".RecId"].GetString(),

                            };

                            var ColumnsValue = new Dictionary<string, object>();


                            foreach (var field in targetTable.Fields)
                            {
                                // Document content, reference lists, image icons and unstored
                                // fields are skipped, so they never appear in ColumnsValue.
                                if (IsFieldAvailable(field.Value))
                                {
                                    var dataValue = dataReader.tf[sourceAlias + "." + field.Key];

                                    // Date and DateTime fields keep their typed value. Every other
                                    // type is reduced from HTML to plain text first, and BigText
                                    // is sanitized as well.
                                    if (field.Value.DataType == DBDataType.Date || field.Value.DataType == DBDataType.DateTime)
                                    {
                                        ColumnsValue[field.Key] = dataValue.FetchDateTime();
                                    }
                                    else
                                    {
                                        var unstrippedHtmlText = AuditHistory.HtmlToPlainText(dataValue.GetString());

                                        // Sanitize only if necessary, it converts text to lower-case.
                                        ColumnsValue[field.Key] = SanitizeIfNecessary(unstrippedHtmlText, field.Value);
                                    }
                                }
                            }
                            // The item was just created, so Data is usually null here and a new
                            // dictionary is built. If Data is already set, Add throws when the
                            // TableRef key is already there.
                            if (elasticSearchQueryItem.Data == null)
                            {
                                elasticSearchQueryItem.Data = new Dictionary<string, Dictionary<string, object>> { { targetTable.TableRef,
                                    ColumnsValue } };
                            }

                            else
                            {
                                elasticSearchQueryItem.Data.Add(targetTable.TableRef, ColumnsValue);
                            }

                            // Chooses the timestamp in this order: a parsable LastModDateTime,
                            // then a parsable CreatedDateTime, then the current UTC time. For
                            // example, an empty LastModDateTime with CreatedDateTime "2020-01-05"
                            // gives 5 Jan 2020.
                            if (!string.IsNullOrEmpty(lastModDateTime) && DateTime.TryParse(lastModDateTime, out var lastModDateTimeConverted))
                            {
                                elasticSearchQueryItem.LastModDateTime = lastModDateTimeConverted;
                            }
                            else
                            {
                                string createdDateTime = dataReader.tf[sourceAlias + ".CreatedDateTime"].GetString();
                                if (!string.IsNullOrEmpty(createdDateTime) && DateTime.TryParse(createdDateTime, out var createdDateTimeConverted))
                                {
                                    elasticSearchQueryItem.LastModDateTime = createdDateTimeConverted;
                                }
                                else
                                {
                                    elasticSearchQueryItem.LastModDateTime = DateTime.UtcNow;
                                }
                            }

                            // A new config is built from the same TableRef, title field and
                            // preview field used for the query. This lets the translation step
                            // read its columns through the same alias.
                            ElasticSearchLocalizationManager.ProcessItemTranslations(localizedFields, elasticSearchQueryItem, dataReader, new ServiceManager.ElasticSearch.ElasticSearchSourceConfig()
                                {
                                    TableRef = targetTableRef,
                                    TitleField = titleField,
                                    PreviewField = previewField
                                },
                                sourceAlias);

                                // The item is added only after translation processing. An
                                // exception at any earlier step means it is never added.
                                elasticSearchQueryItems.Add(elasticSearchQueryItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, whether metadata, query or parsing, is logged under
                // UniversalSearch. It is then rethrown as a UserInterfaceException that carries
                // the original message, and items gathered so far are discarded.
                _logAccess.LogError(SubSystemID.UniversalSearch, LoggingContext.FromSessionContext(_sessionContext), ex);
                throw new UserInterfaceException(S._E(string.Format(CultureInfo.InvariantCulture, "Failed fetching data for updating index. Exception: {0}",ex.Message)));
            }
            return elasticSearchQueryItems;

        }


        /// <summary>
        /// Sanitize html text if the field is bigText
        /// </summary>
        /// <param name="text">Text to be sanitized</param>
        /// <param name="fieldType">Field type of source field</param>
        /// <returns>Sanitized text</returns>
        private string SanitizeIfNecessary(string text, IFieldMetaData fieldType)
        {
            // bigText type will contain html tags, should be sanitized for data extraction
            if (fieldType.DataType == DBDataType.BigText)
            {
                // Only BigText values reach the HTML sanitizer. All other types are returned
                // unchanged.
                return HtmlHelper.Sanitize(text);
            }
            return text;
        }


        /// <summary>
        /// Adds one set of three rules for each source in the list. Duplicate TableRefs are
        /// harmless, because InsertBusinessRule skips any rule whose name already exists.
        /// </summary>
        private void CreateBusinessRules(List<ObjectMatchingModels.SearchSource> searchSources)
        {
           
            foreach (var b in searchSources)
            {
                InsertBusinessRule(b.SourceConfig.TableRef, InsertScript, UpdateScript, DeleteScript);
            }
        }

        /// <summary>
        /// Builds three script rules for one table: Insert runs the insert script, Modify runs the
        /// update script, and Remove runs the delete script. These parameters hide the fields of
        /// the same names, so the values passed in are the ones used.
        /// </summary>
        private void InsertBusinessRule(
            string tableRef,
            string InsertScript,
            string UpdateScript,
            string DeleteScript)
        {

            var br = new BusinessRuleDef();

            var actionDef = new ScriptActionMetaData
            {
                TableRef = tableRef,
                ExecScript = InsertScript
            };
            br.Name = "[" + tableRef + "]" + InsertRuleName;
            br.ActionDefinition = actionDef;
            br.TriggerEvent = BusinessRuleDef.Event.Insert;
            br.ActionType = ActionType;
            br.TableRef = tableRef;

            // Looking up by name makes repeated calls add nothing new. An existing rule with the
            // same name keeps its old script even if the setting has changed.
            if (SaaS.BusinessRules.BusinessRule.GetBusinessRule(_sessionContext, br.Name) == null)
            {
                BusinessRule.InsertUserBusinessRule(_sessionContext, br);
                // Called after each successful insert, for the table the rule belongs to.
                BusinessRule.UpdateBusinessObjectState(_sessionContext, br.TableRef);
            }

            var updaterule = new BusinessRuleDef();
            var UpdateActionDef = new ScriptActionMetaData
            {
                TableRef = tableRef,
                ExecScript = UpdateScript
            };
            updaterule.Name = "[" + tableRef + "]" + UpdateRuleName;
            updaterule.ActionDefinition = UpdateActionDef;
            updaterule.TriggerEvent = BusinessRuleDef.Event.Modify;
            updaterule.ActionType = ActionType;
            updaterule.TableRef = tableRef;
            if (SaaS.BusinessRules.BusinessRule.GetBusinessRule(_sessionContext, updaterule.Name) == null)
            {
                BusinessRule.InsertUserBusinessRule(_sessionContext, updaterule);
                BusinessRule.UpdateBusinessObjectState(_sessionContext, updaterule.TableRef);
            }



            var deleterule = new BusinessRuleDef();
            var deleteActionDef = new ScriptActionMetaData
            {
                TableRef = tableRef,
                ExecScript = DeleteScript
            };

            deleterule.Name = "[" + tableRef + "]" + DeleteRuleName;
            deleterule.ActionDefinition = deleteActionDef;
            deleterule.TriggerEvent = BusinessRuleDef.Event.Remove;
            deleterule.ActionType = ActionType;
            deleterule.TableRef = tableRef;
            if (SaaS.BusinessRules.BusinessRule.GetBusinessRule(_sessionContext, deleterule.Name) == null)
            {
                BusinessRule.InsertUserBusinessRule(_sessionContext, deleterule);
                BusinessRule.UpdateBusinessObjectState(_sessionContext, deleterule.TableRef);
            }
        }


        /// <summary>
        /// To process the duplicate sources and data grouping based on object context
        /// </summary>
        /// <param name="sources">List of search sources</param>
        /// <param name="sessionContext"> session context</param>
        /// <returns>A dictionary of target tableref and the search source</returns>
        private static Dictionary<string, ObjectMatchingModels.SearchSource> ProcessDuplicatesAndGroupObjects(
           IEnumerable<ObjectMatchingModels.SearchSource> sources,
           DataLayer.ISessionContext sessionContext)
        {
            // Keyed by TableRef. The first source seen for a table wins, and later sources for the
            // same table are dropped.
            var configurations = new Dictionary<string, ObjectMatchingModels.SearchSource>();

            foreach (var obj in sources)
            {
                if (obj != null)
                {
                    // A source with child sources is replaced by its children, and the parent
                    // itself is never added. For example, sources A(children B, C), B and D give B
                    // (taken from A), C and D.
                    if (obj.ChildObjectsSources != null && obj.ChildObjectsSources.Count > 0)
                    {
                        foreach (var childObject in obj.ChildObjectsSources)
                        {
                            // Children are also filtered for duplicates and for objects whose
                            // module is disabled.
                            if (!configurations.ContainsKey(childObject.SourceConfig.TableRef) && !ModuleMetaDataFilter.Instance.IsDisabledObject(childObject.SourceConfig.TableRef, sessionContext))
                            {
                                configurations.Add(childObject.SourceConfig.TableRef, childObject);
                            }
                        }
                        continue;
                    }

                    if (!configurations.ContainsKey(obj.SourceConfig.TableRef) && !ModuleMetaDataFilter.Instance.IsDisabledObject(obj.SourceConfig.TableRef, sessionContext))
                    {
                        configurations.Add(obj.SourceConfig.TableRef, obj);
                    }
                }
            }

            return configurations;
        }

        /// <summary>
        /// To create the query for the target tableRef
        /// </summary>
        /// <param name="target">Sources fetched from the Search Source tile in setup</param>
        /// <param name="context">Session Context</param>
        /// <param name="age">Global Constant for Age</param>
        /// <returns>A query of target table ref</returns>
        private DataLayer.Query CreateQuery(ObjectMatchingModels.SearchSource target, DataLayer.ISessionContext context, int age, int kbage, out List<string> localizedFields)
        {
            // The query is built with this connection, and the connection is disposed when the
            // method returns. GetESSearchItems gives the query its own connection before reading
            // rows.
            using (IConnection connection = new DataLayer.Connection(context))
            {
                var targetTableRef = target.SourceConfig.TableRef;
                var titleField = target.SourceConfig.TitleField;
                var previewField = target.SourceConfig.PreviewField;

                // age is passed along with kbage, which comes from the knowledge-article constant.
                // Both are passed to GetSearchQuery with the title and preview fields.
                return GetSearchQuery(context, target, connection, targetTableRef, titleField, previewField, age, kbage, out localizedFields);
            }
        }


        /// <summary>
        /// To check whether the fields should be included in the query.
        /// </summary>
        /// <param name="field">metadata field definition</param>
        /// <returns>True if field is available.</returns>
        private bool IsFieldAvailable(IFieldMetaData field)
        {
            // A field is excluded when it is document content, a reference list or an image icon,
            // or when it is not stored.
            if (field.FieldType == FieldType.DocContent || field.FieldType == FieldType.ReferenceList || field.FieldType == FieldType.ImageIcon || !field.Stored)
            {
                return false;
            }
            return true;

        }

        private DataLayer.QueryField AddField(ITableMetaData table, DataLayer.ObjectQuery query, string target, string field, bool isLocalized = false)
        {
            // String fields, and any field flagged as localized, are added as plain columns. Other
            // fields, including names missing from the table metadata, are added as an expression
            // that converts the value to a string in SQL.
            if ((table.Fields.TryGetValue(field, out var fieldMeta) && DBDataTypeConversion.IsStringType(fieldMeta.DataType)) || isLocalized)
            {
                return query.AddField(target, field);
            }
            return query.AddExpressionField(r => SQLFunctions.ToString(r, r.of[target, field]));
        }
    }
}
