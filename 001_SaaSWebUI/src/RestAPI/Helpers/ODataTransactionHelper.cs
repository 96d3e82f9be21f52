/*
 * Applies OData-style write commands to an ObjectTransaction and reads business-object records
 * through an ICommonServiceAPI select. ProcessData checks that the target record exists for
 * "Update" and "link" modes, writes field values through SetUpdateFields and SetUpdateField with
 * metadata-driven type conversion, and queues link or unlink operations by explicit id or by
 * search query. It then executes the transaction, with or without commit, and builds the response.
 * The lookup methods each build an ObjectQueryDefinition with one equality rule and pass it to the
 * helper's Select. The list lookups replace control characters in string values before returning.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Microsoft.OData.Edm;
using SaaS.WebUI.Services;
using ServiceManager.AppServer.Contract;
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace SaaS.WebUI.RestAPI.Helpers
{
    /// <summary>
    /// Instance members run every query through commonServiceAPIHelper, while the static
    /// ProcessData and its field helpers work on the transaction passed in.
    /// </summary>
    public class ODataTransactionHelper : Interfaces.IODataTransaction
    {
        /// <summary>
        /// Set once by a constructor and used by every lookup method for its Select call.
        /// </summary>
        Interfaces.ICommonServiceAPI commonServiceAPIHelper;

        /// <summary>
        /// The static ProcessData builds its lookups with this constructor, so its existence checks
        /// always use a new CommonServiceAPIHelper rather than an injected one.
        /// </summary>
        public ODataTransactionHelper()
        {
            this.commonServiceAPIHelper = new CommonServiceAPIHelper();
        }

        /// <summary>
        /// The argument is stored without a null check; a null here surfaces only when a lookup
        /// calls Select. FindBusinessObject then reports it as an "Error" status through its catch
        /// block.
        /// </summary>
        public ODataTransactionHelper(Interfaces.ICommonServiceAPI commonServiceAPI)
        {
            this.commonServiceAPIHelper = commonServiceAPI;
        }

        /// <summary>
        /// Orders the incoming fields, records all their raw values on the operation, then applies
        /// each one. With no order list, dependency auto-fill fields come first in their sorted
        /// order and the rest follow. For example, fields A, B, C with sorted dependencies [C, A]
        /// give C, A, B.
        /// </summary>
        protected static void SetUpdateFields(ISessionContext context, ITableMetaData table, ObjectTransaction t, string objectId, IEnumerable<ObjectCommandDataFieldValue> fields, SaveAndActionResponse result, IEnumerable<OBTATECIntegrationFieldOrder> fieldsOrder)
        {
            IList<ObjectCommandDataFieldValue> fcc = new List<ObjectCommandDataFieldValue>();
            var currentOp = t.Ops[objectId];

            // A null or empty order list falls back to the operation's dependency order.
            if (fieldsOrder == null || fieldsOrder.Count() == 0)
            {
                foreach (var v in currentOp.SortedDependencyAutoFillFields.ToList())
                {
                    // If several entries share a name, only the first is picked here; Union below
                    // still appends the others.
                    ObjectCommandDataFieldValue fc = fields.Where(f => f.Name == v).FirstOrDefault();
                    if (fc != null)
                    {
                        fcc.Add(fc);
                    }
                }
                // Union appends the fields not already picked, keeping the picked ones in front
                // and listing none of them twice.
                fcc = fcc.Union(fields).ToList();
            }
            else
            {
                // Join is an inner join, so a field with no matching FieldName in fieldsOrder is
                // dropped from both loops below. A field matched by two order entries appears
                // twice, ordered by Index.
                fcc = fields.Join(fieldsOrder, f => f.Name, fo => fo.FieldName, (f, fo) => new { f, fo }).OrderBy(a => a.fo.Index).Select(a => a.f).ToList();
            }
            // The whole set of raw, unconverted values is placed in DataFieldValues before any
            // field is applied through SetUpdateField.
            foreach (var field in fcc)
            {
                currentOp.DataFieldValues.Add(field.Name, field.Value);
            }
            foreach (var field in fcc)
            {
                SetUpdateField(table, t, objectId, field, result);
            }
        }

        protected static void SetUpdateField(ITableMetaData table, ObjectTransaction t, string objectId, ObjectCommandDataFieldValue field, SaveAndActionResponse result)
        {
            if (field.BinaryData != null)
            {
                t.SetUpdateField(true, objectId, field.Name, field.BinaryData, result.errors, null, null);
                return;
            }
            object fieldValue = field.Value;
            if (table.Fields.ContainsKey(field.Name))
            {
                if (table.Fields[field.Name] != null && table.Fields[field.Name].DataType != MetaDataDefinition.DBDataType.ARRAY)
                {
                    // The currency delegate resolves the session's default currency only if the
                    // conversion asks for it.
                    fieldValue = DBDataTypeConversion.ConvertValueToType(table.Fields[field.Name].DataType, field.Value, () => CurrencyController.DefaultCurrencyDelegate(t.SessionContext), t.SessionContext);
                }
                t.SetUpdateField(true, objectId, field.Name, fieldValue, result.errors, null, null);
            }
            else if (field.Name != "@odata.context")
            {
                throw new Exception("Field '" + field.Name + "' does not exist in the business object '" + table.TableRef + "'");
            }
        }

        /// <summary>
        /// Uses dependency ordering and always commits; the returned response is discarded, so
        /// callers read the outcome from result.
        /// </summary>
        public void ProcessData(ISessionContext context, ObjectTransaction t, ObjectCommandData commandData, SaveAndActionResponse result, string mode)
        {
            ProcessData(context, t, commandData, result, null, mode, true);
        }

        /// <summary>
        /// Same as the overload above, but lets the caller skip the commit and returns the
        /// response.
        /// </summary>
        public SaveAndActionResponse ProcessData(ISessionContext context, ObjectTransaction t, ObjectCommandData commandData, SaveAndActionResponse result, string mode, bool shouldSave)
        {
            return ProcessData(context, t, commandData, result, null, mode, shouldSave);
        }

        /// <summary>
        /// Two-step lookup. With key K, the parentBO record whose RecId is K supplies its FKKey
        /// value V. The result is the businessObject records whose PKKey equals V. Returns null
        /// when no parent is found or V is null or empty.
        /// </summary>
        public List<List<WebServiceBusinessObject>> GetBusinessObjectInstanceListWithPKMatch(ISessionContext sessionContext, string businessObject, string parentBO, string FKKey, string PKKey, string key)
        {
            var data = this.GetBusinessObjectInstanceListWithFKMatch(sessionContext, parentBO, key, "RecId");
            var recId = string.Empty;
            if (data != null && data.Count() > 0)
            {
                var tmpBO = data[0]?[0];
                if (tmpBO != null)
                {
                    // Only the first record of the first result list is read; a missing FKKey
                    // field leaves recId null.
                    recId = tmpBO.FieldValues?.Where(f => f.Name == FKKey)?.Select(f => f.Value)?.FirstOrDefault()?.ToString();
                }
            }
            if (string.IsNullOrEmpty(recId))
                return null;

            return this.GetBusinessObjectInstanceListWithFKMatch(sessionContext, businessObject, recId, PKKey);
        }
        /// <summary>
        /// The mode comparisons are case-sensitive. Modes other than "Update" and "link" skip the
        /// existence check, and "link" skips field writes, so it only adds or removes links.
        /// </summary>
        public static SaveAndActionResponse ProcessData(ISessionContext context, ObjectTransaction t, ObjectCommandData commandData, SaveAndActionResponse result, List<OBTATECIntegrationFieldOrder> fieldsOrder, string mode, bool shouldSave = true)
        {
            var errors = result.errors;
            string id = commandData.ObjectId;
            if (mode == "Update" || mode == "link")
            {
                // A missing record aborts the whole command by throwing, before anything is
                // written to the transaction.
                var o = new ODataTransactionHelper().FindBusinessObject(context, context.SessionKey(), context.ApplicationID(), commandData.ObjectType, id);
                if (o.status != "Success")
                {
                    throw new Exception("Record '" + id + "' cannot be found in the business object '" + commandData.ObjectType + "'");
                }

            }
            var values = new Dictionary<string, object>();

            if (mode != "link")
            {
                ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(commandData.ObjectType, context);
                SetUpdateFields(context, table, t, id, commandData.Fields, result, fieldsOrder);
            }

            // Each link resolves its related type from RelatedObjectType first, otherwise from
            // RelationshipName, which also sets link.Relation. With neither, it throws.
            if (commandData.LinkToExistent != null)
            {
                foreach (var link in commandData.LinkToExistent)
                {
                    string objectType = string.Empty;
                    if (!string.IsNullOrEmpty(link.RelatedObjectType))
                    {
                        objectType = link.RelatedObjectType;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(link.RelationshipName))
                        {
                            if (TableExtension.FindRelationshipByDesignerName(context, commandData.ObjectType, link.RelationshipName, out var objectTypeFound, out var customRelationship))
                            {
                                objectType = objectTypeFound;
                                link.Relation = customRelationship;
                            }
                            else
                            {
                                throw new Exception(string.Format("Cannot find business object {0} relationship by name: {1}", commandData.ObjectType, link.RelationshipName));
                            }
                        }
                        else
                        {
                            throw new Exception("Either RelatedObjectType, either RelationshipName should be specified when linking objects");
                        }
                    }

                    // An explicit related id is checked against metadata and then for record
                    // existence before any link is queued.
                    if (link.RelatedObjectId != null && link.RelatedObjectId.Length > 0)
                    {
                        var tableMetaFromDB = Meta.Readonly.Get<ITableMetaData>(objectType, context);
                        if (tableMetaFromDB == null)
                        {
                            throw new Exception(string.Format("Related business object {0} not found", objectType));
                        }

                        var o = new ODataTransactionHelper().FindBusinessObject(context, context.SessionKey(), context.ApplicationID(), objectType, link.RelatedObjectId);
                        if (o.status != "Success")
                        {
                            throw new Exception("Record '" + link.RelatedObjectId + "' cannot be found in the related business object '" + objectType + "'");
                        }
                        // Action is compared case-insensitively; null or any value other than
                        // "unlink" adds a link.
                        if (link.Action != null && link.Action.ToLower() == "link")
                        {
                            t.AddLink(true, objectType, link.RelatedObjectId, commandData.ObjectType, id, link.Relation);

                        }
                        else if (link.Action != null && link.Action.ToLower() == "unlink")
                        {
                            t.AddUnlink(true, objectType, link.RelatedObjectId, commandData.ObjectType, id, link.Relation);
                        }
                        else
                        {
                            t.AddLink(true, objectType, link.RelatedObjectId, commandData.ObjectType, id, link.Relation);
                        }
                    }
                    else if (link.SearchCriteria != null && link.SearchCriteria.Count > 0)
                    {
                        ObjectQuery q = new ObjectQuery(context);
                        q.AddTable(objectType);
                        QueryField keyField = q.AddField(objectType, q.FirstTable.Table.PrimaryKeyFieldRef, null);
                        foreach (SearchCondition condition in link.SearchCriteria)
                        {
                            //parse value functions if any
                            if (condition.FieldValue.StartsWith("$function_"))
                            {
                                condition.FieldValue = SearchConditionParser.ParseFieldValueFunction(condition.FieldValueDisplay, context);
                            }
                            else if (SearchConditionParser.IsValueExpression(condition.FieldValue))
                            {
                                condition.FieldValue = SearchConditionParser.ParseFieldValueFunction(condition.FieldValue, context);
                            }

                            // A condition with no object is treated as a condition on the related
                            // type.
                            if (String.IsNullOrEmpty(condition.ObjectId))
                            {
                                condition.ObjectId = objectType;
                            }

                            // Conditions on another object get a bracketed prefix built from its
                            // table name and an empty relationship name. For table T, "Name"
                            // becomes "[T.]Name". Names already starting with "[" are left as they
                            // are.
                            if (condition.ObjectId != objectType && !condition.FieldName.StartsWith("["))
                            {
                                string relatedObjectRelationshipName = String.Empty;
                                string tableName = SearchConditionParser.ParseTableName(condition.ObjectId);
                                condition.FieldName = "[" + tableName + "." + relatedObjectRelationshipName + "]" + condition.FieldName;
                            }
                        }

                        // When the builder returns null, no filter is added and every record of
                        // the related type gets a link.
                        Expression<Func<Record, bool>> whereCondition = SearchConditionParser.BuildSearchInfoWhere(link.SearchCriteria, q.FirstTable, null, null, context);
                        if (whereCondition != null)
                        {
                            q.AddWhere(whereCondition);
                        }
                        foreach (Record rec in q)
                        {
                            t.AddLink(true, objectType, rec.of[keyField].GetValue().ToString(), commandData.ObjectType, id, link.Relation);
                        }

                    }
                }
            }
            // Both paths collect errors into the original result's error list. Only the non-commit
            // path replaces result with the value returned by ExecuteWithoutCommit.
            if (shouldSave)
                ObjectSave.ExecuteAndCommit(t, errors, new global::DataLayer.ExecuteAction());
            else
                result = ObjectSave.ExecuteWithoutCommit(t, errors, new global::DataLayer.ExecuteAction());

            // Hands BuildResponse the values map for the main object's operation and null for
            // every other operation id.
            Func<string, IDictionary<string, object>> getValues = opId =>
            {
                if (opId == id)
                {
                    return values;
                }
                return null;
            };
            SaveBatch.BuildResponse(t, getValues, result);

            return result;
        }

        /// <summary>
        /// Reads the attachment bytes for recId through CachedAttachment using a new connection for
        /// the session.
        /// </summary>
        public byte[] FindBinaryData(ISessionContext Context, string recId)
        {
            Connection dbConnection = new Connection(Context);
            byte[] bytes = CachedAttachment.Read(recId, dbConnection);

            return bytes;
        }

        /// <summary>
        /// Looks up one record by RecId. status is "Error" for missing parameters or a thrown
        /// exception, "NotFound" when nothing matches, and "Success" with obj set to the first
        /// record. ProcessData relies on the exact "Success" value.
        /// </summary>
        public Services.OBTATECIntegrationFindBOResponse FindBusinessObject(ISessionContext Context, string sessionKey, string tenantId, string boType, string recId)
        {
            Services.OBTATECIntegrationFindBOResponse result = new Services.OBTATECIntegrationFindBOResponse();

            // Blank parameters return an "Error" status instead of throwing.
            if (string.IsNullOrWhiteSpace(recId) || string.IsNullOrWhiteSpace(sessionKey) || Context == null || string.IsNullOrWhiteSpace(boType) || string.IsNullOrWhiteSpace(tenantId))
            {
                result.status = "Error";
                result.exceptionReason = "Missing required parameters";

                return result;
            }

            MetaObject.ObjectQueryDefinition qDef = new MetaObject.ObjectQueryDefinition
            {
                Select = new MetaObject.ObjectQueryDefinition.SelectClass
                {
                    All = true
                },
                From = new MetaObject.ObjectQueryDefinition.FromClass
                {
                    Object = boType
                },
                Where = new List<MetaObject.ObjectQueryDefinition.RuleClass>()
            };

            MetaObject.ObjectQueryDefinition.RuleClass whereObj = new MetaObject.ObjectQueryDefinition.RuleClass
            {
                Condition = "=",
                ConditionType = SearchConditionType.Search,
                Field = "RecId",
                Value = recId
            };
            qDef.Where.Add(whereObj);

            try
            {
                // Preset so that a select that runs but returns no rows reports "NotFound".
                result.status = "NotFound";

                // boType was already rejected if blank, so this test always passes here.
                if (!string.IsNullOrEmpty(boType))
                {
                    List<List<WebServiceBusinessObject>> boList = this.commonServiceAPIHelper.Select(qDef, Context);

                    // Only the first record of the first result list is returned, even when more
                    // rows match.
                    if (boList.Count > 0 && boList[0].Count > 0)
                    {
                        var bo = boList[0][0];
                        // A new response object is created, so exceptionReason stays unset on
                        // success.
                        result = new Services.OBTATECIntegrationFindBOResponse
                        {
                            status = "Success",
                            obj = bo
                        };
                    }
                }

            }
            catch (Exception ex)
            {
                // Exceptions, including a null result from Select, are turned into an "Error"
                // status and logged. They are not rethrown.
                result.status = "Error";
                result.exceptionReason = ex.Message;

                var logAccess = new ServiceManager.Logging.LogAccess();
                logAccess.LogError("APP-ODA-04950", ServiceManager.Logging.SubSystemID.OBTATECIntegration, new ServiceManager.Logging.LoggingContext(Context.ApplicationID()), ex, "ODataTransactionHelper- Exception found at FindBusinessObject", null);
            }
            return result;
        }

        /// <summary>
        /// Same contract as the RecId overload, but matches on any field. key and value are checked
        /// with IsNullOrEmpty, so whitespace-only values still run a query.
        /// </summary>
        public Services.OBTATECIntegrationFindBOResponse FindBusinessObject(ISessionContext Context, string sessionKey, string tenantId, string boType, string key, string value)
        {
            Services.OBTATECIntegrationFindBOResponse result = new Services.OBTATECIntegrationFindBOResponse();

            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value) || string.IsNullOrWhiteSpace(sessionKey) || Context == null || string.IsNullOrWhiteSpace(boType) || string.IsNullOrWhiteSpace(tenantId))
            {
                result.status = "Error";
                result.exceptionReason = "Missing required parameters";

                return result;
            }

            MetaObject.ObjectQueryDefinition qDef = new MetaObject.ObjectQueryDefinition
            {
                Select = new MetaObject.ObjectQueryDefinition.SelectClass
                {
                    All = true
                },
                From = new MetaObject.ObjectQueryDefinition.FromClass
                {
                    Object = boType
                },
                Where = new List<MetaObject.ObjectQueryDefinition.RuleClass>()
            };

            MetaObject.ObjectQueryDefinition.RuleClass whereObj = new MetaObject.ObjectQueryDefinition.RuleClass
            {
                Condition = "=",
                ConditionType = SearchConditionType.Search,
                Field = key,
                Value = value
            };
            qDef.Where.Add(whereObj);

            try
            {
                result.status = "NotFound";

                if (!string.IsNullOrEmpty(boType))
                {
                    List<List<WebServiceBusinessObject>> boList = this.commonServiceAPIHelper.Select(qDef, Context);

                    if (boList.Count > 0 && boList[0].Count > 0)
                    {
                        var bo = boList[0][0];
                        result = new Services.OBTATECIntegrationFindBOResponse
                        {
                            status = "Success",
                            obj = bo
                        };
                    }
                }

            }
            catch (Exception ex)
            {
                result.status = "Error";
                result.exceptionReason = ex.Message;

                var logAccess = new ServiceManager.Logging.LogAccess();
                logAccess.LogError("APP-ODA-04950", ServiceManager.Logging.SubSystemID.OBTATECIntegration, new ServiceManager.Logging.LoggingContext(Context.ApplicationID()), ex, "ODataTransactionHelper- Exception found at FindBusinessObject", null);
            }
            return result;
        }

        static Regex _rexInvalidCdataChars = new Regex("[\\u0001-\\u0008\\u000B-\\u000C\\u000E-\\u001F\\u007F-\\u0084\\u0086-\\u009F]+");

        #region FRSR
        /// <summary>
        /// Returns every record whose fieldName equals value, or null for blank inputs, an empty
        /// result or an exception. Surrounding single quotes are trimmed first, so "'42'" is
        /// matched as "42".
        /// </summary>
        public List<List<WebServiceBusinessObject>> GetBusinessObjectInstanceListWithFKMatch(ISessionContext sessionContext, string businessObject, string value, string fieldName = "RecId")
        {
            try
            {
                if (sessionContext == null || string.IsNullOrWhiteSpace(businessObject) || string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(fieldName))
                    return null;

                MetaObject.ObjectQueryDefinition qDef = new MetaObject.ObjectQueryDefinition
                {
                    Select = new MetaObject.ObjectQueryDefinition.SelectClass()
                    {
                        All = true
                    },
                    From = new MetaObject.ObjectQueryDefinition.FromClass()
                    {
                        Object = businessObject
                    },
                    Where = new List<MetaObject.ObjectQueryDefinition.RuleClass>()
                };
                MetaObject.ObjectQueryDefinition.RuleClass whereObj = new MetaObject.ObjectQueryDefinition.RuleClass()
                {
                    Condition = "=",
                    Field = fieldName,
                    Value = value.Trim('\'')
                };
                qDef.Where.Add(whereObj);

                var boList = this.commonServiceAPIHelper.Select(qDef, sessionContext);
                // String values are cleaned in place on the returned objects before they leave
                // this method.
                boList.ForEach(l =>
                {
                    l.ForEach(bo =>
                    {
                        bo.FieldValues.ForEach(fv =>
                        {
                            if (fv.Value != null && fv.Value.GetType() == typeof(string))
                            {
                                fv.Value = _rexInvalidCdataChars.Replace((string)fv.Value, " ");
                            }
                        });
                    });
                });

                // An empty outer list is reported as null, the same as a failure, so callers
                // cannot tell the two apart.
                if (boList.Count > 0)
                {
                    return boList;
                }
            }
            catch (Exception ex)
            {
                var logAccess = new ServiceManager.Logging.LogAccess();
                // sessionContext is known to be non-null here, because a null value returned
                // earlier, outside the logged path.
                logAccess.LogError("APP-ODA-04951", ServiceManager.Logging.SubSystemID.OBTATECIntegration, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), ex, "ODataTransactionHelper- Exception found at GetBusinessObjectInstanceListWithFKMatch", null);
            }
            return null;
        }

        /// <summary>
        /// Maps the OData query options onto a query over businessObject and restricts it to RecId
        /// values in recIds. It passes through the search text and the $skip offset. Returns null
        /// for missing inputs, no results or an exception.
        /// </summary>
        public List<List<WebServiceBusinessObject>> GetBusinessObjectInstanceListWithFusionLink(ISessionContext sessionContext, string businessObject, List<string> recIds, Microsoft.AspNet.OData.Query.ODataQueryOptions oDataQueryOptions, string searchQuery = null, List<IEdmProperty> nonNullableProperties = null)
        {
            try
            {
                if (sessionContext == null || string.IsNullOrWhiteSpace(businessObject) || recIds == null || recIds.Count() == 0)
                    return null;

                ServiceManager.ODataQueryMapper.Interfaces.IODataQueryMapper oDataQueryMapper = new ServiceManager.ODataQueryMapper.ODataQueryMapper();
                MetaObject.ObjectQueryDefinition qDef = oDataQueryMapper.MapODataQuery(oDataQueryOptions);
                // The From clause is always replaced with businessObject, whatever the OData
                // mapping produced.
                qDef.From = new MetaObject.ObjectQueryDefinition.FromClass()
                {
                    Object = businessObject
                };

                // A missing $skip means offset 0.
                int offset = oDataQueryOptions.Skip != null ? oDataQueryOptions.Skip.Value : 0;
                // With an explicit select list, non-nullable properties are appended if absent, so
                // every returned record carries them. Names are compared case-sensitively, and a
                // Select of All needs no change.
                if (nonNullableProperties?.Count > 0 && !qDef.Select.All)
                {
                    foreach (var property in nonNullableProperties)
                    {
                        if (qDef.Select.Fields.Find(s => s.Name.Equals(property.Name)) == null)
                        {
                            qDef.Select.Fields.Add(new MetaObject.ObjectQueryDefinition.FieldClass() { Name = property.Name, As = property.Name });
                        }
                    }
                }

                // The RecId restriction is passed as an extra predicate rather than as a rule in
                // qDef.Where.
                var boList = this.commonServiceAPIHelper.Select(qDef, sessionContext, r => SQLFunctions.In(r.tf["RecId"], recIds), searchQuery, offset);

                // Applies the same control-character cleanup as the foreign-key lookup to every
                // string value.
                boList.ForEach(l =>
                {
                    l.ForEach(bo =>
                    {
                        bo.FieldValues.ForEach(fv =>
                        {
                            if (fv.Value != null && fv.Value.GetType() == typeof(string))
                            {
                                fv.Value = _rexInvalidCdataChars.Replace((string)fv.Value, " ");
                            }
                        });
                    });
                });

                if (boList.Count > 0)
                {
                    return boList;
                }
            }
            catch (Exception ex)
            {
                // Logs under the same message code as the foreign-key lookup, with this method's
                // name in the text.
                var logAccess = new ServiceManager.Logging.LogAccess();
                logAccess.LogError("APP-ODA-04951", ServiceManager.Logging.SubSystemID.OBTATECIntegration, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), ex, "ODataTransactionHelper- Exception found at GetBusinessObjectInstanceListWithFusionLink", null);
            }
            return null;
        }
        #endregion
    }
}
