/*
 * Provides two validation checks that each return a new list of MessageLog entries.
 * CheckUnusedPickList loads every validation-list definition, verifies its JSON, and reports lists
 * that are not owned and are referenced by no validated field and no request template parameter.
 * CheckObjectRulesFields checks each calculated-field expression. It then loads the table's rule
 * definition rows and checks autofill, before-save, default-value, read-only and required
 * expressions, along with whether the fields the rules name exist. Each finding is a MessageLog
 * whose JsonIdValue and numbered replacement values locate the rule or list involved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Text;
using MetaDataDefinition.Revisions.R1;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetadataUtils = DataLayer.MetadataUtils;
using IValidationListDefinition = MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition;
using ValidationListDefinition = MetaDataDefinition.Revisions.R1.ValidationListDefinition;

namespace DataLayer
{
    public partial class DlBusinessObjectCheckValidation : IValidator
    {
        /// <summary>
        /// All definitions and request references are read first, and the connection is closed
        /// before any JSON is parsed or searched. A list counts as used when any given table's
        /// validated field has a ValidatorRef equal to its RecId, or when a request template
        /// parameter references it.
        /// </summary>
        private List<MessageLog> CheckUnusedPickList(ISessionContext context, IEnumerable<TableMetaData> tableMetaDatas, string schema)
        {
            List<MessageLog> logs = new List<MessageLog>();
            using (Query q = new Query())
            {
                // The list table is qualified with the given schema and read in name order, so
                // messages follow that order; a repeated name would make the dictionary Add throw.
                q.AddTable(new QuerySyntax.Table("Bradalin_def_validation_lists", "t", schema));
                q.AddFields("t.Name", "t.Definition");
                q.AddOrderBy(r => r.tf["t.Name"]);

                Dictionary<string, string> validationLists = new Dictionary<string, string>();
                bool requestsTableExists = false;
                List<string> requestsWithDefinedValidationLists = new List<string>();

                // Disposed in the finally block, so the connection is released even if a read
                // throws.
                Connection conn = new Connection(context);
                try
                {
                    q.Connection = conn;
                    foreach (Record r in q)
                    {
                        string name = r.tf["t.Name"].GetString();
                        string strVLJ = r.tf["t.Definition"].GetString();
                        validationLists.Add(name, strVLJ);                        
                    }

                    // ASSUMPTION: 
                    // if this is a client DB, it won't have the Requests schema, and we can skip this step
                    requestsTableExists = SchemaQuery.TableExists(conn, "ServiceReqTemplateParam");
                    // This flag is also tested in the usage search, so the request references are
                    // consulted only when they were loaded.
                    if (requestsTableExists)
                    {
                        using (Query rq = new Query() { Connection = conn })
                        {
                            rq.AddTable(new QuerySyntax.Table("ServiceReqTemplateParam", "sp"));
                            rq.AddField("sp.ValidationList_RecID");
                            // Only non-null, non-empty list references are collected; this table
                            // is queried without the schema argument.
                            rq.AddWhere(r =>
                                        !r.tf["sp.ValidationList_RecID"].IsNull() && 
                                        r.tf["sp.ValidationList_RecID"] != String.Empty);
                            requestsWithDefinedValidationLists.AddRange(
                                rq.Select(r => r.tf["sp.ValidationList_RecID"].GetString()));
                        }
                    }
                }
                finally
                {
                    conn?.Dispose();
                }

                foreach(var validationList in validationLists)
                {
                    string name = validationList.Key;
                    string strVLJ = validationList.Value;

                    // VerifyJson's messages are appended for each list, and the definition is then
                    // parsed whatever they report.
                    logs.AddRange(VerifyJson<ValidationListDefinition>(
                        name, 
                        strVLJ, 
                        MetaDataTypeEnum.PickList, 
                        MetadataSubTypeEnum.JsonSerialization, 
                        "Bradalin_def_validation_lists", 
                        "Bradalin_def_validation_lists"));


                    // proceed to check Pick Lists
                    IValidationListDefinition vlj = JsonReadWrite.JsonObject.JsonToObject<ValidationListDefinition>(strVLJ);
                    string hostBORef = vlj.TableRef;
                    bool isBradalinOwned = vlj.IsBradalinOwned;
                    // Owned lists are never reported as unused.
                    if (!isBradalinOwned)
                    {
                        // Any exception raised while searching for usage becomes a
                        // CheckUnusedPickList message carrying the exception text, and the
                        // remaining lists are still checked.
                        try
                        {
                            string plr = vlj.RecId;
                            bool found = false;
                            // Scans every validated field of every table without stopping at the
                            // first match; found only switches from false to true.
                            foreach(TableMetaData tmd in tableMetaDatas)
                            {
                                foreach(var fld in tmd.ValidatedFields)
                                {
                                    if (fld.Value.ValidatorRef == plr)
                                    {
                                        found = true;
                                    }
                                }
                            }
                            if (requestsTableExists && 
                                requestsWithDefinedValidationLists.Contains(plr))
                            {
                                found = true;
                            }
                            if (!found)
                            {
                                // The unused-list message is logged at group level and names the
                                // host table as parameter "0".
                                logs.Add(new MessageLog()
                                {
                                    BORef = hostBORef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.PickList,
                                    MetadataSubType = MetadataSubTypeEnum.Reference,
                                    TableName = "Bradalin_def_validation_lists",
                                    TableIdValue = name,
                                    ExceptionMessageEnum = MessageEnum.UnusedPickList,
                                    MessageLevel = MessageLevels.Group,
                                    ReplacementValues = new MessageParameters()
                                    {
                                        { "0", hostBORef
                                        }
                                    }
                                });
                            }                          
                        }
                        catch (Exception e)
                        {
                            logs.Add(new MessageLog()
                            {
                                BORef = hostBORef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.PickList,
                                MetadataSubType = MetadataSubTypeEnum.Unknown,
                                TableName = "Bradalin_def_validation_lists",
                                TableIdValue = name,
                                ExceptionMessageEnum = MessageEnum.CheckUnusedPickList,
                                ReplacementValues = new MessageParameters()
                                {
                                    {"Name", name },
                                    {"Message", e.Message }
                                }
                            });
                        }
                    }
                }
                return logs;
            }
        }

        /// <summary>
        /// Checks calculated-field expressions from the table metadata, then each rule definition
        /// row stored for the table's TableRef. Every autofill, before-save, default-value,
        /// read-only and required expression goes to CheckExpression together with a message
        /// prepared for it. For autofill, before-save and default-value rules, a non-empty result
        /// from CheckTableFieldExists is logged with the returned text as parameter "2".
        /// </summary>
        private List<MessageLog> CheckObjectRulesFields(ISessionContext context, ITableMetaData tableMetaData, string schema, bool forceSchema)
        {
            string boRef = tableMetaData.TableRef;
            List<MessageLog> logs = new List<MessageLog>();

            
            #region Calculated Fields
            foreach (KeyValuePair<string, IFieldCalculateRule> kvp in tableMetaData.CalculatedRules)
            {
                string rec = kvp.Key;
                // Prepared per calculated rule and handed to CheckExpression; parameter "0" is the
                // table's display name and "1" is the rule key.
                MessageLog running = new MessageLog()
                {
                    BORef = boRef,
                    BatchMode = BatchModeEnum.MetaData,
                    MetadataType = MetaDataTypeEnum.Table,
                    MetadataSubType = MetadataSubTypeEnum.CalculatedRules,
                    TableName = "Bradalin_def_tables",
                    TableIdValue = boRef,
                    JsonIdValue = rec,
                    ExceptionMessageEnum = MessageEnum.CheckExpressionInvalidTableExpressionField
                };
                running.ReplacementValues = new MessageParameters()
                        {
                            { "0", tableMetaData.DisplayName },
                            { "1", rec }
                        };
                CheckExpression(
                    tableMetaData,
                    kvp.Value.CalculatedExpression,
                    running,
                    null,
                    context
                );
            }
            #endregion

            #region Object Rules

            // An explicit forceSchema always uses schema. Otherwise schema is used only when there
            // is no converter context, and an empty string when there is one; for example,
            // forceSchema false with a converter context set gives "".
            string schemaToUse = (forceSchema ?
                schema :
                this._converterContext == null ?
                schema :
                string.Empty);

            using (Query q = new Query())
            {
                
                q.AddTable(new QuerySyntax.Table("Bradalin_def_rules", "t", schemaToUse));
                q.AddWhere(r => r.tf["TableRef"] == boRef);
                q.AddFields("t.Definition");
                string tableDef = string.Empty;

                using (Connection conn = new Connection(context))
                {
                    q.Connection = conn;
                    // Each matching definition row is verified, parsed and checked independently,
                    // and its messages are appended to the same list.
                    foreach (Record r in q)
                    {
                        string st = r.tf["t.Definition"].GetString();
        
                        logs.AddRange(VerifyJson<RuleMetaData>(
                            boRef, 
                            st, 
                            MetaDataTypeEnum.Rule, 
                            MetadataSubTypeEnum.JsonSerialization, 
                            "Bradalin_def_rules", 
                            "Bradalin_def_rules"));
                        IRuleMetaData rvmd = JsonReadWrite.JsonObject.JsonToObject<RuleMetaData>(st);

                        // i is the outer autofill entry's position, written as parameter "0". It
                        // is reset before each later section, so there it becomes the position
                        // within that section.
                        int i = 0;
                        
                        foreach (var rvmd1 in rvmd.AutoFill)
                        {
                            // Combines the designer name with the autofill field key; for example,
                            // "Order" and "Status" give "Order.Status", which locates the autofill
                            // messages below.
                            string ruleRef = tableMetaData.DesignerName + "." + rvmd1.Key;
                            foreach (var rvmd2 in rvmd1.Value)
                            {
                                ITableMetaData avtmd = null;
                                IValidatedFieldMetaData vfmd;
                                // The validation table is looked up only when the autofill source
                                // field is a validated field; otherwise avtmd stays null for
                                // CheckExpression.
                                tableMetaData.ValidatedFields.TryGetValue(rvmd1.Key, out vfmd);
                                if (vfmd != null)
                                {
                                    try
                                    {
                                       // The converter context, when set, is used instead of the
                                       // session context for these lookups.
                                       FieldValidationTable bvt = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(vfmd, this._converterContext ?? context);
                                        avtmd = Meta.Readonly.Get<ITableMetaData>(bvt.ValidationTableRef, this._converterContext ?? context);
                                    }
                                    catch (Exception e)
                                    {
                                        // After a failed lookup avtmd is still null, so the check
                                        // below also adds a CheckExpressionAutoFillInvalid message
                                        // for the same rule.
                                        logs.Add(new MessageLog()
                                        {
                                            BORef = boRef,
                                            BatchMode = BatchModeEnum.MetaData,
                                            MetadataType = MetaDataTypeEnum.Rule,
                                            MetadataSubType = MetadataSubTypeEnum.EditingRules,
                                            TableName = "Bradalin_def_tables",
                                            TableIdValue = boRef,
                                            ExceptionMessageEnum = MessageEnum.UnknownError,
                                            ReplacementValues = new MessageParameters()
                                            {
                                                { "table", boRef },
                                                { "message", e.Message + " (for finding validation list table in rule '" + rvmd2.Value.Name + "' ) " }
                                            }
                                        });
                                    }
                                    // Reached when the validation table was not found or its
                                    // lookup threw.
                                    if (avtmd == null)
                                    {
                                        var log = new MessageLog()
                                        {
                                            BORef = boRef,
                                            BatchMode = BatchModeEnum.MetaData,
                                            MetadataType = MetaDataTypeEnum.Rule,
                                            MetadataSubType = MetadataSubTypeEnum.EditingRules,
                                            TableName = "Bradalin_def_rules",
                                            TableIdValue = boRef,
                                            JsonIdValue = rvmd2.Key,
                                            ExceptionMessageEnum = MessageEnum.CheckExpressionAutoFillInvalid
                                        };

                                        log.ReplacementValues = new MessageParameters()
                                        {
                                            { "0", i },
                                            { "1", rvmd2.Key }
                                        };

                                        logs.Add(log);
                                    }
                                }
                                // Prepared for each inner autofill rule and passed to
                                // CheckExpression with the validation table, if one was found.
                                var log2 = new MessageLog()
                                {
                                    BORef = boRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Rule,
                                    MetadataSubType = MetadataSubTypeEnum.EditingRules,
                                    TableName = "Bradalin_def_rules",
                                    TableIdValue = boRef,
                                    JsonIdValue = rvmd2.Key,
                                    ExceptionMessageEnum = MessageEnum.CheckExpressionInvalidExpressionFieldAutoFill
                                };
                                log2.ReplacementValues = new MessageParameters()
                                {
                                    { "0", i }
                                };

                                CheckExpression(
                                    tableMetaData,
                                    rvmd2.Value.AutoFillExpression,
                                    log2,
                                    avtmd,
                                    context
                                );
                            }
                            // Checks that the outer autofill field exists; a non-empty result is
                            // treated as a finding and becomes parameter "2".
                            tableDef = CheckTableFieldExists(tableMetaData, rvmd1.Key, false, context);
                            if (!String.IsNullOrEmpty(tableDef))
                            {
                                var log3 = new MessageLog()
                                {
                                    BORef = boRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Rule,
                                    MetadataSubType = MetadataSubTypeEnum.EditingRules,
                                    TableName = "Bradalin_def_rules",
                                    TableIdValue = boRef,
                                    JsonIdValue = ruleRef,
                                    ExceptionMessageEnum = MessageEnum.CheckExpressionAutoFillInvalidRule
                                };
                                log3.ReplacementValues = new MessageParameters()
                                        {
                                            { "0", ruleRef },
                                            { "1", rvmd1.Key },
                                            { "2", tableDef }
                                        };
                                logs.Add(log3);
                            }

                            // Checks every field filled by this outer entry; the messages reuse
                            // the outer entry's ruleRef as JsonIdValue.
                            foreach (var autoFillRule in rvmd1.Value)
                            {
                                tableDef = CheckTableFieldExists(
                                    tableMetaData,
                                    autoFillRule.Key,
                                    false,
                                    context
                                );
                                if (!String.IsNullOrEmpty(tableDef))
                                {
                                    var log4 = new MessageLog()
                                    {
                                        BORef = boRef,
                                        BatchMode = BatchModeEnum.MetaData,
                                        MetadataType = MetaDataTypeEnum.Rule,
                                        MetadataSubType = MetadataSubTypeEnum.EditingRules,
                                        TableName = "Bradalin_def_rules",
                                        TableIdValue = boRef,
                                        JsonIdValue = ruleRef,
                                        ExceptionMessageEnum = MessageEnum.CheckExpressionAutoFillInvalidRule
                                    };
                                    log4.ReplacementValues = new MessageParameters()
                                        {
                                            { "0", ruleRef },
                                            { "1", autoFillRule.Key },
                                            { "2", tableDef }
                                        };

                                    logs.Add(log4);
                                }
                            }
                            // Incremented once per outer autofill entry, not once per inner rule.
                            i++;
                        }
                        
                        i = 0;
                        // Before-save rules are identified by their position, written as a string
                        // in JsonIdValue and as parameter "0".
                        foreach (IFieldRule rfvmd in rvmd.BeforeSaveValues)
                        {
                            var log = new MessageLog()
                            {
                                BORef = boRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Rule,
                                MetadataSubType = MetadataSubTypeEnum.BeforeSaveRules,
                                TableName = "Bradalin_def_rules",
                                TableIdValue = boRef,
                                JsonIdValue = i.ToString(),
                                ExceptionMessageEnum = MessageEnum.CheckExpressionInvalidExpressionBeforeSave
                            };
                            log.ReplacementValues = new MessageParameters()
                                {
                                    { "0", i }
                                };

                            CheckExpression(
                                tableMetaData,
                                rfvmd.Expression,
                                log,
                                null,
                                context
                            );
                            // A missing before-save target field is reported with the same message
                            // kind as a missing autofill field.
                            tableDef = CheckTableFieldExists(tableMetaData, rfvmd.FieldName, false, context);
                            if (!String.IsNullOrEmpty(tableDef))
                            {
                                var log1 = new MessageLog()
                                {
                                    BORef = boRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Rule,
                                    MetadataSubType = MetadataSubTypeEnum.BeforeSaveRules,
                                    TableName = "Bradalin_def_rules",
                                    TableIdValue = boRef,
                                    JsonIdValue = i.ToString(),
                                    ExceptionMessageEnum = MessageEnum.CheckExpressionAutoFillInvalidRule
                                };
                                log1.ReplacementValues = new MessageParameters()
                                        {
                                            { "0", i },
                                            { "1", rfvmd.FieldName },
                                            { "2", tableDef }
                                        };

                                logs.Add(log1);
                            }
                            i++;
                        }

                        i = 0;
                        // Default-value rules follow the before-save pattern but report a missing
                        // field as CheckExpressionDefaultValues.
                        foreach (IFieldRule rfvmd in rvmd.DefaultValues)
                        {
                            var log = new MessageLog()
                            {
                                BORef = boRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Rule,
                                MetadataSubType = MetadataSubTypeEnum.InitializationRules,
                                TableName = "Bradalin_def_rules",
                                TableIdValue = boRef,
                                JsonIdValue = i.ToString(),
                                ExceptionMessageEnum = MessageEnum.CheckExpressionInvalidExpressionDefaultValues
                            };
                            log.ReplacementValues = new MessageParameters()
                                {
                                    { "0", i }
                                };

                            CheckExpression(
                                tableMetaData,
                                rfvmd.Expression,
                                log,
                                null,
                                context
                            );
                            tableDef = CheckTableFieldExists(tableMetaData, rfvmd.FieldName, false, context);
                            if (!String.IsNullOrEmpty(tableDef))
                            {
                                var log1 = new MessageLog()
                                {
                                    BORef = boRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Rule,
                                    MetadataSubType = MetadataSubTypeEnum.InitializationRules,
                                    TableName = "Bradalin_def_rules",
                                    TableIdValue = boRef,
                                    JsonIdValue = i.ToString(),
                                    ExceptionMessageEnum = MessageEnum.CheckExpressionDefaultValues 
                                };
                                log1.ReplacementValues = new MessageParameters()
                                        {
                                            { "0", i },
                                            { "1", rfvmd.FieldName },
                                            { "2", tableDef }
                                        };
                                logs.Add(log1);
                            }
                            i++;
                        }

                        i = 0;
                        // Read-only expressions are keyed by name, used as JsonIdValue, with the
                        // position as parameter "0"; no field existence check is made for them.
                        foreach (KeyValuePair<string, IExpressionMetaData> rfcr in rvmd.ReadOnlyExpressions)
                        {
                            var log = new MessageLog()
                            {
                                BORef = boRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Rule,
                                MetadataSubType = MetadataSubTypeEnum.ReadOnlyRules,
                                TableName = "Bradalin_def_rules",
                                TableIdValue = boRef,
                                JsonIdValue = rfcr.Key,
                                ExceptionMessageEnum = MessageEnum.CheckExpressionInvalidExpressionReadOnlyExpression
                            };
                            log.ReplacementValues = new MessageParameters()
                                {
                                    { "0", i }
                                };

                            CheckExpression(
                                           tableMetaData,
                                           rfcr.Value,
                                           log,
                                           null,
                                           context
                                           );
                                        i++;
                        }

                        i = 0;
                        // Required expressions are handled like read-only ones: keyed by name,
                        // with the position as parameter "0" and no field existence check.
                        foreach (KeyValuePair<string, IExpressionMetaData> rfcr in rvmd.RequiredExpressions)
                        {
                            var log = new MessageLog()
                            {
                                BORef = boRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Rule,
                                MetadataSubType = MetadataSubTypeEnum.RequiredRules,
                                TableName = "Bradalin_def_rules",
                                TableIdValue = boRef,
                                JsonIdValue = rfcr.Key,
                                ExceptionMessageEnum = MessageEnum.CheckExpressionInvalidExpressionRequiredExpression
                            };
                            log.ReplacementValues = new MessageParameters()
                                {
                                    { "0", i }
                                };

                            CheckExpression(
                                           tableMetaData,
                                           rfcr.Value,
                                           log,
                                           null,
                                           context
                                           );
                                        i++;
                        }
                    }
                }
                 
                // Returned after the connection has been disposed; it holds only the messages
                // appended directly to logs in this method.
                return logs;
            }
            
            #endregion
        }
    }
}
