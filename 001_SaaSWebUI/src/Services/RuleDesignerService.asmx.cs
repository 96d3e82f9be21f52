/*
 * Serves the admin rule designer as a script-callable web service over the rule metadata of one
 * table: initialization, before-save, regex and on-save validation, read-only, required, editing,
 * calculated, final-state and business rules, plus per-form override records. Nearly every method
 * runs the session and admin-rights guards first, and methods that write also run the
 * metadata-change guard. Reads load metadata from Meta.Readonly and hand it to RuleDesignerHelper
 * to build client entities. Writes load a writable RuleMetaData, RuleOverrideMetaData or
 * TableMetaData, change it in memory, persist it with Update or Insert, and then call
 * BusinessRule.UpdateBusinessObjectState, whose LastModified goes back to the client. Several save
 * methods first compare a lastModified value sent by the client with the stored one and return a
 * data-conflict response without writing when they differ. Override saves share
 * UpdateOverrideFields, which creates the override record when the form has none.
 */
using System.Web.Script.Services;
using System.Collections.Generic;
using SaaS.WebUI.RuleDesigner.src;
using SaaS.WebUI.RuleDesigner.src.enitites;
using SaaS.WebUI.RuleDesigner.src.entities;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1;
using SaaS.Exceptions;
using System.Web.Services;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using SaaS.ComponentConfigDefinition;
using SaaS.BusinessRules;
using HEAT.ObjectMatching.Controllers;
using JsonReadWrite;
using SaaS.ComponentConfigDefinition.Contracts;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.Services{
    /// <summary>
    /// ScriptService lets client script call these web methods and exchange JSON.
    /// GenerateScriptType adds Currency to the generated client proxy even though no method
    /// signature here names it. SessionAssert, AdminRightsAssert, MetaDataChangeAssert and
    /// SessionContext, used throughout, come from the AdminUiWebService base class.
    /// </summary>
    [ScriptService]
    [GenerateScriptType(typeof(Currency))]
    public class RuleDesignerService : AdminUiWebService {
        /// <summary>
        /// Public parameterless constructor, which the ASMX runtime needs in order to create the
        /// service for each request.
        /// </summary>
        public RuleDesignerService() {
        }

        /// <summary>
        /// Lets a caller supply the HttpContext directly by passing it to the base class, rather
        /// than relying on the runtime-created instance.
        /// </summary>
        public RuleDesignerService(HttpContext httpContext) : base(httpContext) {
        }

        #region Web Methods
        /// <summary>
        /// Return list of initialization rules
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="expressionWidth">Expression is separated by lines with the width specified in this parameter</param>
        /// <returns></returns>
        [WebMethod(Description = "Return list of initialization rules", EnableSession = true)]
        public List<InitializationRuleEntity> GetInitializationRules (string tableRef, int expressionWidth) {
            // Every guard call in this class passes the same status code, 500. Both guards come
            // before any metadata read.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            // Rules and table metadata are read from the read-only store using the same tableRef,
            // so both describe the same business object.
            IRuleMetaData allRules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            // The helper receives the table metadata as well as the rules, and the session context
            // for rendering expressions at the requested width.
            return RuleDesignerHelper.ParseInitRules(allRules, table, expressionWidth, SessionContext);
        }

        /// <summary>
        /// Returns the base initialization rules merged with the overrides stored for one form,
        /// identified by formRef.
        /// </summary>
        [WebMethod(Description = "Return list of initialization rules", EnableSession = true)]
        public List<InitializationRuleEntity> GetInitializationOverrideRules (string tableRef, string formRef,
            int expressionWidth) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            IRuleMetaData allRules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
            // Override records are keyed by both tableRef and formRef. Meta.Get is given the
            // read-only store explicitly, unlike the direct Meta.Readonly.Get calls.
            IRuleOverrideMetaData allRulesOverride = Meta.Get<IRuleOverrideMetaData>(Meta.Readonly, tableRef, formRef, SessionContext);
            ITableMetaData table =  Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            // The override parser fills a RuleCollection instead of returning a list; only its
            // InitializationRules list is sent back.
            RuleCollection retVal = new RuleCollection();
            RuleDesignerHelper.ParseInitRulesOverride (allRules, allRulesOverride, retVal, table, expressionWidth, SessionContext);
            return retVal.InitializationRules;
        }

        /// <summary>
        /// Return list of saving rules
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="expressionWidth">Expression is separated by lines with the width specified in this parameter</param>
        /// <returns></returns>
        [WebMethod(Description = "Return list of saving rules", EnableSession = true)]
        public List<SavingRuleEntity> GetSavingRules (string tableRef, int expressionWidth) {
            // Same read pattern as the initialization rules, but the helper parses the before-save
            // rules.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            IRuleMetaData allRules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            return RuleDesignerHelper.ParseSavingRules(allRules, table, expressionWidth, SessionContext);
        }

        /// <summary>
        /// Takes no expression width, since regex rules hold a pattern string rather than an
        /// expression tree that needs line wrapping.
        /// </summary>
        [WebMethod(Description = "Returns list of regex validation rules", EnableSession = true)]
        public List<RegExRuleEntity> GetRegExValidationRules(string tableRef) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            IRuleMetaData allRules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            // Passes only rules and table metadata; no session context is needed to build regex
            // rule entities.
            return RuleDesignerHelper.ParseRegExValidationRules(allRules, table);
        }

        /// <summary>
        /// Unlike the other readers, this one passes tableRef itself instead of table metadata to
        /// the helper.
        /// </summary>
        [WebMethod(Description = "Returns list of validation on save rules", EnableSession = true)]
        public List<ValidationOnSaveRuleEntity> GetValidationOnSaveRules(string tableRef, int expressionWidth) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            IRuleMetaData allRules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
            // The helper gets the expression width because the validation expressions are printed
            // as text, and the delete and disable methods later find a rule by comparing against
            // that text.
            return RuleDesignerHelper.ParseValidationOnSaveRules(tableRef, allRules, expressionWidth, SessionContext);
        }

        /// <summary>
        /// Return list of read only rules
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="expressionWidth">Expression is separated by lines with the width specified in this parameter</param>
        /// <returns></returns>
        [WebMethod(Description = "Return list of read only rules", EnableSession = true)]
        public List<ReadOnlyRuleEntity> GetReadOnlyRules (string tableRef, int expressionWidth) {
            // Read-only rules for the table with no form override applied.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            IRuleMetaData allRules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            return RuleDesignerHelper.ParseReadRules(allRules, table, expressionWidth, SessionContext);
        }

        /// <summary>
        /// Return list of read only rules
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="expressionWidth">Expression is separated by lines with the width specified in this parameter</param>
        /// <returns></returns>
        [WebMethod(Description = "Return list of read only rules", EnableSession = true)]
        public List<ReadOnlyRuleEntity> GetReadOnlyOverrideRules (string tableRef, string formRef,
            int expressionWidth) {
            // Read-only rules merged with the override record of formRef, returned from the
            // ReadOnlyRules list of a filled RuleCollection.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            IRuleMetaData allRules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
            IRuleOverrideMetaData allRulesOverride = Meta.Get<IRuleOverrideMetaData>(Meta.Readonly, tableRef, formRef, SessionContext);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            RuleCollection retVal = new RuleCollection();
            // The helper writes into retVal instead of returning a value, so the RuleCollection
            // must be created before this call.
            RuleDesignerHelper.ParseReadRulesOverride (allRules, allRulesOverride, retVal, table, expressionWidth,
                SessionContext);
            return retVal.ReadOnlyRules;
        }

        /// <summary>
        /// Returns the required rules merged with the override record of formRef.
        /// </summary>
        [WebMethod(Description = "Return list of read only rules", EnableSession = true)]
        public List<RequiredRuleEntity> GetRequiredOverrideRules (string tableRef, string formRef,
            int expressionWidth) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            // Reads the concrete RuleMetaData type rather than the IRuleMetaData interface used by
            // the other readers, matching the parameter type of ParseRequiredRulesOverride.
            RuleMetaData allRules = Meta.Readonly.Get<RuleMetaData>(tableRef, SessionContext);
            IRuleOverrideMetaData allRulesOverride = Meta.Get<IRuleOverrideMetaData>(Meta.Readonly, tableRef, formRef, SessionContext);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            RuleCollection retVal = new RuleCollection();
            RuleDesignerHelper.ParseRequiredRulesOverride (allRules, allRulesOverride, retVal, table,
                expressionWidth, SessionContext);
            // Only the RequiredRules list of the filled collection is returned.
            return retVal.RequiredRules;
        }

        /// <summary>
        /// Return list of required rules
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="expressionWidth">Expression is separated by lines with the width specified in this parameter</param>
        /// <returns></returns>
        [WebMethod(Description = "Return list of required rules", EnableSession = true)]
        public List<RequiredRuleEntity> GetRequiredRules (string tableRef, int expressionWidth) {
            // Required rules of the table without overrides.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            IRuleMetaData allRules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            return RuleDesignerHelper.ParseRequiredRules(allRules, table, expressionWidth, SessionContext);
        }

        /// <summary>
        /// Return list of editing rules
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="expressionWidth">Expression is separated by lines with the width specified in this parameter</param>
        /// <returns></returns>
        [WebMethod(Description = "Return list of editing rules", EnableSession = true)]
        public List<EditingRuleEntity> GetEditingRules (string tableRef, int expressionWidth) {
            // Editing rules are the AutoFill entries of the rule metadata, parsed by the helper
            // into entities.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            IRuleMetaData allRules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            return RuleDesignerHelper.ParseEditRules(allRules, table, expressionWidth, SessionContext);
        }

        /// <summary>
        /// Returns a single entity rather than a list, since a table holds at most one final-state
        /// rule in FinalStateRule.
        /// </summary>
        [WebMethod(Description = "Return final state rule", EnableSession = true)]
        public FinalStateRuleEntity GetFinalStateRule(string tableRef, int expressionWidth) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            IRuleMetaData allRules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
       
            // Like the validation-on-save reader, the helper gets tableRef rather than table
            // metadata.
            return RuleDesignerHelper.ParseFinalStateRule(tableRef, allRules, expressionWidth, SessionContext);
        }

        /// <summary>
        /// Move Up or Down an inintialization rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName">Rule Name (Updated/In) of the rule to move</param>
        /// <param name="moveUp">true to move up, false to to move down</param>
        /// <returns>New position and last modified date</returns>
        [WebMethod(Description = "Move Up or Down an inintialization rule", EnableSession = true)]
        public ReorderRuleResponse ReorderInitRules (string tableRef, string fieldName, bool moveUp) {
            // Reordering runs the three guards but no per-operation permission validation; it
            // works on the writable copy so the new order can be saved.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            // The writable store is used because the list is changed in place and then passed to
            // Update.
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            // found separates "field not present" from "present but already at the edge", which
            // are handled differently below.
            bool found = false;
            int newPosition = 0;

            // Only the first rule whose FieldName matches is moved, since the loop breaks after
            // it.
            for (int i = 0; i < allRules.DefaultValues.Count; i++) {
                if (allRules.DefaultValues[i].FieldName == fieldName) {
                    // A move up of the first rule or a move down of the last rule leaves the list
                    // unchanged. newPosition then stays 0 whatever the real index, but the rule
                    // still counts as found and the metadata is still saved.
                    if (i != 0 || !moveUp) {
                        if (i != allRules.DefaultValues.Count - 1 || moveUp) {
                            FieldRule fieldRule = allRules.DefaultValues[i];
                            allRules.DefaultValues.RemoveAt(i);
                            // Example: with rules [A, B, C], moving B up gives i = 1, B is removed
                            // leaving [A, C], newPosition is 0, and inserting gives [B, A, C].
                            // Moving B down instead inserts at 2 in the two-item list, giving [A,
                            // C, B].
                            newPosition = moveUp ? i - 1 : i + 1;
                            allRules.DefaultValues.Insert(newPosition, fieldRule);
                        }
                    }

                    found = true;
                    break;
                }
            }

            // The exception is thrown before the transaction id is set and before any write, so an
            // unknown field name leaves the stored metadata untouched.
            if (!found) {
                throw new RuleNotFoundException(S._E("Initialization rule with field name '{0}' was not found.",
                    fieldName));
            }

            // The change-log transaction id is put in the session context right before the write,
            // as every writing method here does.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // Update returns the saved metadata, and its LastModified is what the client keeps for
            // its next conflict check.
            DateTime lastModified = Meta.Writable.Update(allRules, SessionContext).LastModified;
            // Refreshes the business object state after the rule change; its return value is not
            // used here because the response reports the rule timestamp.
            BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return new ReorderRuleResponse {
                newPosition = newPosition,
                lastModified = lastModified
            };
        }

        /// <summary>
        /// Move Up or Down an inintialization override rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName">Rule Name (Updated/In) of the rule to move</param>
        /// <param name="moveUp">true to move up, false to to move down</param>
        /// <returns>New position and last modified date</returns>
        [WebMethod(Description = "Move Up or Down an inintialization override rule", EnableSession = true)]
        public ReorderRuleResponse ReorderInitOverrideRules (string tableRef, string formRef, string fieldName,
            bool moveUp) {
            // Same swap-based move as ReorderInitRules, applied to the DefaultValues of the form
            // override record for formRef.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            // Loads the writable override record for this table and form pair; the moved items are
            // FieldOverrideRule entries instead of FieldRule.
            RuleOverrideMetaData allRulesOverride = Meta.Get<RuleOverrideMetaData>(Meta.Writable, tableRef, formRef,
                SessionContext);
            bool found = false;
            int newPosition = 0;

            for (int i = 0; i < allRulesOverride.DefaultValues.Count; i++) {
                if (allRulesOverride.DefaultValues[i].FieldName == fieldName) {
                    // Edge moves are no-ops exactly as in the base version: newPosition stays 0
                    // and the record is still saved.
                    if (i != 0 || !moveUp) {
                        if (i != allRulesOverride.DefaultValues.Count - 1 || moveUp) {
                            FieldOverrideRule fieldRule = allRulesOverride.DefaultValues[i];
                            allRulesOverride.DefaultValues.RemoveAt(i);
                            newPosition = moveUp ? i - 1 : i + 1;
                            allRulesOverride.DefaultValues.Insert(newPosition, fieldRule);
                        }
                    }

                    found = true;
                    break;
                }
            }

            // Uses the same "Initialization rule" message as the base version when the field has
            // no entry in the override list.
            if (!found) {
                throw new RuleNotFoundException(S._E("Initialization rule with field name '{0}' was not found.",
                    fieldName));
            }

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // The override record is updated, never inserted, so this method only reorders an
            // override that already exists.
            DateTime lastModified = Meta.Writable.Update(allRulesOverride, SessionContext).LastModified;
            BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return new ReorderRuleResponse {
                newPosition = newPosition,
                lastModified = lastModified
            };
        }

        /// <summary>
        /// Move Up or Down a saving rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName">Rule Name (Updated/In) of the rule to move</param>
        /// <param name="moveUp">true to move up, false to to move down</param>
        /// <returns>New position and last modified date</returns>
        [WebMethod(Description = "Move Up or Down a saving rule", EnableSession = true)]
        public ReorderRuleResponse ReorderSavingRules (string tableRef, string fieldName, bool moveUp) {
            // Reorders the before-save list, BeforeSaveValues, with the same remove-and-insert
            // step.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            bool found = false;
            int newPosition = 0;

            for (int i = 0; i < allRules.BeforeSaveValues.Count; i++) {
                if (allRules.BeforeSaveValues[i].FieldName == fieldName) {
                    if (i != 0 || !moveUp) {
                        if (i != allRules.BeforeSaveValues.Count - 1 || moveUp) {
                            FieldRule fieldRule = allRules.BeforeSaveValues[i];
                            allRules.BeforeSaveValues.RemoveAt(i);
                            // Example: for before-save rules [X, Y], moving Y up gives i = 1 and
                            // newPosition 0, leaving [Y, X]. Moving Y down is a no-op because Y is
                            // last.
                            newPosition = moveUp ? i - 1 : i + 1;
                            allRules.BeforeSaveValues.Insert(newPosition, fieldRule);
                        }
                    }

                    found = true;
                    break;
                }
            }

            // Thrown before any write, as in the other reorder methods.
            if (!found) {
                throw new RuleNotFoundException(S._E("Saving rule with field name '{0}' was not found.",
                    fieldName));
            }

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            DateTime lastModified = Meta.Writable.Update(allRules, SessionContext).LastModified;
            BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return new ReorderRuleResponse {
                newPosition = newPosition,
                lastModified = lastModified
            };
        }

        /// <summary>
        /// Get Available Forms for BO
        /// </summary>
        /// <param name="tableRef">ID of the table to be checked</param>
        /// <returns>List with form name/display forms</returns>
        [WebMethod (Description = "Get Available Forms for BO", EnableSession = true)]
        public List<Array> GetFormList (string tableRef) {
            // Read-only lookup with no metadata-change guard; the controller gets the session
            // context when created.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            RuleDesignerController ruleDesignerController = new RuleDesignerController(SessionContext);
            // A new controller is created for each call, so it keeps no state between requests.
            return ruleDesignerController.GetFormList(tableRef);
        }
        /// <summary>
        /// Add/Edit initialization rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="oldFieldName">FieldName of the rule to edit, Null or Empty if this rule is new</param>
        /// <param name="newFieldName"></param>
        /// <param name="expression"></param>
        /// <param name="lastModified">Needed to check if the data has changed before last load</param>
        /// <param name="disable"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Add/Edit initialization rule", EnableSession = true)]
        public UpdateDefResponse SaveInitRule (string tableRef, string oldFieldName, string newFieldName,
            string expression, DateTime lastModified, bool disable, string ruleName, string description) {
            // Creates a rule when oldFieldName is empty and otherwise edits the rule that has that
            // field name, possibly renaming it to newFieldName.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // The permission check uses Create or Update according to whether an existing rule is
            // named, so adding and editing can be allowed separately.
            Op op = string.IsNullOrEmpty(oldFieldName) ? Op.Create : Op.Update;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, op, SessionContext, null);
            // Parsing happens before the metadata is loaded, so malformed JSON fails before any
            // change is prepared.
            ExpressionMetaData expr = ExpressionController.ParseJSON(expression);
            // Strips trailing '#' characters only to make the default name readable. TrimEnd
            // removes every trailing '#', so "Incident#" and "Incident##" both become "Incident".
            string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

            if (string.IsNullOrEmpty(ruleName)) {
                // Example default name: with tableRef "Incident#" and field "Status" this gives
                // "Initialization Rule for Incident.Status (Default)".
                ruleName = string.Format("Initialization Rule for {0}.{1} (Default)", verboseTableRef,
                    newFieldName);
            }
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            DateTime tableLastModifiedDate;

            if (!string.IsNullOrEmpty (oldFieldName)) {
                // The helper finds the rule named oldFieldName in DefaultValues and applies the
                // new field name, expression, disable flag, name and description to it.
                RuleDesignerHelper.UpdateInitRuleInCollection (allRules.DefaultValues, oldFieldName, newFieldName, expr, disable, ruleName, description);
            }
            else {
                FieldRule fieldRule = new FieldRule {
                    FieldName = newFieldName,
                    Expression = expr,
                    Disable = disable,
                    Name = ruleName,
                    Description = description
                };
                // A new rule is appended, so it is evaluated after the existing initialization
                // rules in list order.
                allRules.DefaultValues.Add (fieldRule);
            }

            // Placeholder only; it is replaced by the business object state timestamp when the
            // save succeeds and is never returned on a conflict.
            tableLastModifiedDate = DateTime.Now;

            // Optimistic concurrency: the stored LastModified must equal exactly what the client
            // loaded. On a mismatch the in-memory change is dropped because Update is never
            // called.
            if (lastModified == allRules.LastModified) {
                Meta.Writable.Update (allRules, SessionContext);
                tableLastModifiedDate = BusinessRule.UpdateBusinessObjectState (SessionContext, tableRef)
                    .LastModified;
            }
            else {
                // The client's own lastModified is echoed back, so the client still has the
                // version it sent.
                return new UpdateDefResponse {
                    ok = false,
                    message = "Data conflict please reload the page",
                    lastmodifieddate = lastModified
                };
            }

            // The rules are read again after saving because the value returned by Update was not
            // kept, and the client needs the new rule timestamp for its next save.
            allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            // Two timestamps are returned: lastmodifieddate for the rule metadata, used in later
            // conflict checks, and tablelastmodifieddate for the business object state.
            return new UpdateDefResponse {
                ok = true,
                lastmodifieddate = allRules.LastModified,
                tablelastmodifieddate = tableLastModifiedDate
            };
        }

        [WebMethod]
        public DateTime DisableBusinessRule (string Name, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();

            // FIRST check if this rule exists
            BusinessRuleDef rule = BusinessRule.GetBusinessRule(SessionContext, Name);
            // Per-rule permissions are checked only when the rule exists; an unknown name throws
            // before any change.
            if (rule != null) {
                // The global constant decides whether per-rule permissions are enforced: when it
                // is absent, or its value lowercased equals "false", the rule's metadata
                // permissions are validated. Any other value, such as "true", skips the check.
                GlobalConstant permissions =
                    GlobalConstants.getGlobalConstantByName("OverwriteTriggerActionsPermissions", SessionContext, false);
                if (permissions == null ||
                    (permissions != null && permissions.Value.ToLower().Equals("false"))) {
                    MetaDataPermissionsController.ValidateMetaPermissions<BusinessRuleDef>(rule, null, rule.TableRef,
                        Op.Update, SessionContext);
                }

                // Only the Disable flag changes; the rest of the definition is written back as it
                // was loaded.
                rule.Disable = disable;
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                BusinessRule.UpdateUserBusinessRule(SessionContext, rule);
            }
            else {
                throw new ApplicationException("Rule not found.");
            }

            // The state refresh uses the rule's TableRef, which is known here because rule was
            // found.
            return BusinessRule.UpdateBusinessObjectState(SessionContext, rule.TableRef).LastModified;
        }

        [WebMethod]
        public DateTime DisableAllBusinessRules (string tableRef, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            // A table-level Update permission check runs first, so a caller without it changes
            // nothing.
            MetaDataPermissionsController.ValidateBOPermissions<BusinessRuleDef>(tableRef, Op.Update, SessionContext, null);
            List<BusinessRuleDef> rules = BusinessRule.GetUserBusinessRules(SessionContext, tableRef);

            // A null list is treated as "not found" and throws. An empty list updates no rules but
            // still refreshes the business object state.
            if (rules != null) {
                // The constant is read once, before the loop, and the same decision applies to
                // every rule.
                GlobalConstant permissions =
                    GlobalConstants.getGlobalConstantByName("OverwriteTriggerActionsPermissions", SessionContext, false);
                foreach (BusinessRuleDef rule in rules) {
                    // Any exception from the per-rule permission check is swallowed and that rule
                    // is skipped, so one forbidden rule does not stop the others.
                    try {
                        if (permissions == null ||
                            (permissions != null && permissions.Value.ToLower().Equals("false"))) {
                            MetaDataPermissionsController.ValidateMetaPermissions<BusinessRuleDef>(rule, null,
                                rule.TableRef, Op.Update, SessionContext);
                        }
                    }
                    catch {
                        continue;
                    }

                    rule.Disable = disable;
                    // Each rule is written by its own UpdateUserBusinessRule call, with the
                    // transaction id set again before each write.
                    ChangeLogger.SetTxIdInSessionContext(SessionContext);
                    BusinessRule.UpdateUserBusinessRule(SessionContext, rule);
                }
            }
            else {
                throw new ApplicationException("Rule not found.");
            }

            return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
        }

        [WebMethod]
        public DateTime DisableInitRule (string tableRef, string fieldName, bool disable, string formRef) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            bool found = false;

            // An empty field name is rejected before the permission check and before any metadata
            // is loaded.
            if (string.IsNullOrEmpty(fieldName)) {
                throw new ApplicationException("Rule not found.");
            }

            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);

            if (string.IsNullOrEmpty(formRef)) {
                RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

                // Only the first base rule with a matching field name is changed.
                foreach (FieldRule fieldRule in rule.DefaultValues) {
                    if (fieldRule.FieldName == fieldName) {
                        fieldRule.Disable = disable;
                        found = true;
                        break;
                    }
                }

                // When no base rule matches, nothing is written.
                if (!found) {
                    throw new ApplicationException("Rule not found.");
                }

                Meta.Writable.Update(rule, SessionContext);
            }
            else {
                RuleOverrideMetaData rule = Meta.Get<RuleOverrideMetaData>(Meta.Writable, tableRef, formRef,
                    SessionContext);
                // insert remembers whether the record was newly created, so it is inserted instead
                // of updated at the end.
                bool insert = rule == null;

                if (rule == null) {
                    // The new record exists only in memory until the final Insert, so a failed
                    // lookup below leaves no empty override behind.
                    rule = new RuleOverrideMetaData {
                        TableRef = tableRef,
                        OverrideKey = formRef
                    };
                }

                foreach (FieldOverrideRule fieldRule in rule.DefaultValues) {
                    if (fieldRule.FieldName == fieldName) {
                        found = true;
                        fieldRule.Disable = disable;
                        break;
                    }
                }

                // When the form has no entry for this field, the base rule is copied into the
                // override with the requested disable flag. Disabling base rule "Status" for one
                // form thus adds an override entry holding the base expression, while the base
                // rule stays enabled for other forms.
                if (!found) {
                    RuleMetaData baseRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

                    foreach (FieldRule baseRule in baseRules.DefaultValues) {
                        if (baseRule.FieldName == fieldName) {
                            rule.DefaultValues.Add(new FieldOverrideRule {
                                FieldName = fieldName,
                                Expression = baseRule.Expression,
                                Disable = disable
                            });
                            found = true;
                            break;
                        }
                    }
                }

                // found is false only when neither the override nor the base rules have the field;
                // an override record created above is then never inserted.
                if (!found) {
                    throw new ApplicationException("Rule not found.");
                }

                if (insert) {
                    Meta.Writable.Insert(rule, SessionContext);
                }
                else {
                    Meta.Writable.Update(rule, SessionContext);
                }
            }

            return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
        }

        [WebMethod]
        public DateTime DisableAllInitRules(string tableRef, bool disable, string formRef) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // Stays DateTime.MinValue when the form has no override record, in which case nothing
            // is written and MinValue is returned.
            DateTime retVal = DateTime.MinValue;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);
            if (string.IsNullOrEmpty(formRef)) {
                RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
                foreach (FieldRule fieldRule in rule.DefaultValues) {
                    fieldRule.Disable = disable;
                }

                Meta.Writable.Update(rule, SessionContext);
                retVal = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
            }
            else {
                // A missing override record is not created here, unlike the single-rule variant.
                RuleOverrideMetaData rule = Meta.Get<RuleOverrideMetaData>(Meta.Writable, tableRef, formRef, SessionContext);
                if (rule != null) {
                    foreach (FieldOverrideRule fieldRule in rule.DefaultValues) {
                        fieldRule.Disable = disable;
                    }

                    Meta.Writable.Update(rule, SessionContext);
                    retVal = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
                }
            }

            return retVal;
        }

        [WebMethod]
        public DateTime DisableEditRule(string tableRef, string changedFieldName, string setFieldName, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);
            bool found = false;
            RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            // Both keys must exist. Example: AutoFill["Team"]["Owner"] is the rule that sets Owner
            // when Team changes, so changedFieldName "Team" and setFieldName "Owner" select it.
            if (rule.AutoFill.ContainsKey(changedFieldName)) {
                Dictionary<string, AutoFillRule> newSetting = rule.AutoFill[changedFieldName];

                if (newSetting.ContainsKey(setFieldName)) {
                    newSetting[setFieldName].Disable = disable;
                    found = true;
                }
            }

            // The transaction id is set and the write done only when a rule was found; otherwise
            // the exception below is thrown with nothing saved.
            if (found) {
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                Meta.Writable.Update(rule, SessionContext);
                return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
            }

            throw new ApplicationException("Rule not found.");
        }

        [WebMethod]
        public DateTime DisableAllEditRules (string tableRef, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);
            RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            // Changing the Disable property of each value while iterating the keys is allowed,
            // since no entries are added or removed during the loop.
            foreach (string key in rule.AutoFill.Keys) {
                // Entries under an empty trigger-field key are left as they are.
                if (string.IsNullOrEmpty(key))
                    continue;
                Dictionary<string, AutoFillRule> settings = rule.AutoFill[key];

                foreach (string settingKey in settings.Keys) {
                    settings[settingKey].Disable = disable;
                }
            }

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Meta.Writable.Update(rule, SessionContext);
            return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
        }

        [WebMethod]
        public DateTime DisableReadRule (string tableRef, string fieldName, string formRef, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);

            if (string.IsNullOrEmpty(formRef)) {
                RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

                // The map only ever holds true entries: disabling adds the field with true and
                // enabling removes it, so a missing key or a null map means enabled.
                if (disable) {
                    if (rule.ReadOnlyDisabled == null) {
                        rule.ReadOnlyDisabled = new Dictionary<string, bool>();
                    }

                    rule.ReadOnlyDisabled[fieldName] = true;
                }
                else {
                    if (rule.ReadOnlyDisabled != null && rule.ReadOnlyDisabled.ContainsKey(fieldName)) {
                        rule.ReadOnlyDisabled.Remove(fieldName);

                        // An emptied map is set to null. Example: {Status: true} re-enabled for
                        // Status removes the key, the count becomes 0, and the map becomes null.
                        if (rule.ReadOnlyDisabled.Count == 0) {
                            rule.ReadOnlyDisabled = null;
                        }
                    }
                }

                Meta.Writable.Update(rule, SessionContext);
            }
            else {
                RuleOverrideMetaData rule = Meta.Get<RuleOverrideMetaData>(Meta.Writable, tableRef, formRef,
                    SessionContext);
                // The same create-if-missing pattern as DisableInitRule; a new override record is
                // inserted rather than updated.
                bool insert = rule == null;

                if (rule == null) {
                    rule = new RuleOverrideMetaData {
                        TableRef = tableRef,
                        OverrideKey = formRef
                    };
                }

                // Same true-only map rule as the base branch, applied to the override's own
                // ReadOnlyDisabled map.
                if (disable) {
                    if (rule.ReadOnlyDisabled == null) {
                        rule.ReadOnlyDisabled = new Dictionary<string, bool>();
                    }

                    rule.ReadOnlyDisabled[fieldName] = true;
                }
                else {
                    if (rule.ReadOnlyDisabled != null && rule.ReadOnlyDisabled.ContainsKey(fieldName)) {
                        rule.ReadOnlyDisabled.Remove(fieldName);

                        if (rule.ReadOnlyDisabled.Count == 0) {
                            rule.ReadOnlyDisabled = null;
                        }
                    }
                }

                if (insert) {
                    Meta.Writable.Insert(rule, SessionContext);
                }
                else {
                    Meta.Writable.Update(rule, SessionContext);
                }
            }

            return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
        }

        [WebMethod]
        public void DisableRequiredRules (string tableRef, string[] fieldNames, string formRef, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);

            // Fields are processed in array order; if one call throws, fields already processed
            // stay saved.
            foreach (string fieldName in fieldNames) {
                DisableRequiredRule(tableRef, fieldName, formRef, disable);
            }

            // One more state refresh after the loop; with an empty array this refresh is the only
            // effect.
            BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
        }

        [WebMethod]
        public void DisableValidationOnSaveRulesForFields(string tableRef, string[] fieldNames, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);

            // Each iteration calls both methods, so an exception from either, such as a field with
            // no regex rule, stops the loop while earlier iterations stay saved.
            foreach (string fieldName in fieldNames) {
                DisableRegExValidationRule(tableRef, fieldName, disable);
                DisableValidationOnSaveRules(tableRef, disable);           
            }        
        }

        [WebMethod]
        public DateTime DisableRequiredRule (string tableRef, string fieldName, string formRef, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);

            if (string.IsNullOrEmpty(formRef)) {
                RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

                // Only true entries are stored; enabling removes the key, so a missing key or a
                // null map means the field's required rule is active.
                if (disable) {
                    if (rule.RequiredDisabled == null) {
                        rule.RequiredDisabled = new Dictionary<string, bool>();
                    }

                    rule.RequiredDisabled[fieldName] = true;
                }
                else {
                    if (rule.RequiredDisabled != null && rule.RequiredDisabled.ContainsKey(fieldName)) {
                        rule.RequiredDisabled.Remove(fieldName);

                        // Example: with {Priority: true, Status: true}, enabling Status leaves
                        // {Priority: true}; enabling Priority as well empties the map, which is
                        // then set to null.
                        if (rule.RequiredDisabled.Count == 0) {
                            rule.RequiredDisabled = null;
                        }
                    }
                }

                Meta.Writable.Update(rule, SessionContext);
            }
            else {
                RuleOverrideMetaData rule = Meta.Get<RuleOverrideMetaData>(Meta.Writable, tableRef, formRef,
                    SessionContext);
                // A missing override record for the form is created in memory and inserted at the
                // end.
                bool insert = rule == null;

                if (rule == null) {
                    rule = new RuleOverrideMetaData {
                        TableRef = tableRef,
                        OverrideKey = formRef
                    };
                }

                // The override map uses the same true-only convention as the base map.
                if (disable) {
                    if (rule.RequiredDisabled == null) {
                        rule.RequiredDisabled = new Dictionary<string, bool>();
                    }

                    rule.RequiredDisabled[fieldName] = true;
                }
                else {
                    if (rule.RequiredDisabled != null && rule.RequiredDisabled.ContainsKey(fieldName)) {
                        rule.RequiredDisabled.Remove(fieldName);

                        if (rule.RequiredDisabled.Count == 0) {
                            rule.RequiredDisabled = null;
                        }
                    }
                }

                if (insert) {
                    Meta.Writable.Insert(rule, SessionContext);
                }
                else {
                    Meta.Writable.Update(rule, SessionContext);
                }
            }

            return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
        }

        [WebMethod]
        public DateTime DisableAllRequiredRules (string tableRef, string formRef, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);

            if (string.IsNullOrEmpty(formRef)) {
                RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

                if (disable) {
                    if (rule.RequiredDisabled == null) {
                        rule.RequiredDisabled = new Dictionary<string, bool>();
                    }

                    // Keys come from RequiredExpressions, so only fields that have a base required
                    // rule are marked. Existing true entries for other fields are kept.
                    foreach (string key in rule.RequiredExpressions.Keys) {
                        rule.RequiredDisabled[key] = true;
                    }
                }
                else {
                    // Setting the map to null re-enables every base required rule in one step.
                    rule.RequiredDisabled = null;
                }

                Meta.Writable.Update(rule, SessionContext);
            }
            else {
                RuleOverrideMetaData rule = Meta.Get<RuleOverrideMetaData>(Meta.Writable, tableRef, formRef,
                    SessionContext);
                bool insert = rule == null;

                if (rule == null) {
                    rule = new RuleOverrideMetaData {
                        TableRef = tableRef,
                        OverrideKey = formRef
                    };
                }

                if (disable) {
                    if (rule.RequiredDisabled == null) {
                        rule.RequiredDisabled = new Dictionary<string, bool>();
                    }

                    // On the override path the keys come from the override's Required dictionary,
                    // so only required rules defined for this form are marked.
                    foreach (string key in rule.Required.Keys) {
                        rule.RequiredDisabled[key] = true;
                    }
                }
                else {
                    // Clears every disabled marker of this form's override record, including any
                    // that DisableRequiredRule added.
                    rule.RequiredDisabled = null;
                }

                if (insert) {
                    Meta.Writable.Insert(rule, SessionContext);
                }
                else {
                    Meta.Writable.Update(rule, SessionContext);
                }
            }

            return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
        }

        [WebMethod]
        public DateTime DisableSavingRule (string tableRef, string fieldName, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);
            RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            FieldRule foundRule = rule.BeforeSaveValues.FirstOrDefault(r => r.FieldName == fieldName);

            if (foundRule != null) {
                foundRule.Disable = disable;
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                Meta.Writable.Update(rule, SessionContext);
                return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
            }

            throw new ApplicationException("Rule not found.");
        }

        [WebMethod]
        public DateTime DisableAllSavingRules (string tableRef, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);
            RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            foreach (FieldRule fieldRule in rule.BeforeSaveValues) {
                fieldRule.Disable = disable;
            }

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Meta.Writable.Update(rule, SessionContext);
            return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
        }

        [WebMethod]
        public DateTime DisableRegExValidationRule(string tableRef, string fieldName, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);
            RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            // An unknown field name leads to the exception below with nothing written.
            if (rule.RegExValidationRules.ContainsKey(fieldName)) {
                rule.RegExValidationRules[fieldName].Disable = disable;
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                Meta.Writable.Update(rule, SessionContext);
                return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
            }

            throw new ApplicationException("Rule not found.");
        }

        [WebMethod]
        public DateTime DisableAllRegExValidationRules(string tableRef, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);
            RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            foreach (KeyValuePair<string, RegExValidationRule> pair in rule.RegExValidationRules) {
                pair.Value.Disable = disable;
            }

            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Meta.Writable.Update(rule, SessionContext);
            return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
        }

        [WebMethod]
        public DateTime DisableValidationOnSaveRules(string tableRef, bool disable) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);
            RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            // When the list is null nothing is written and DateTime.MinValue is returned instead
            // of a table timestamp.
            if (rule.ValidationOnSave != null) {
                rule.ValidationOnSave.ForEach(r => r.Disable = disable);
                ChangeLogger.SetTxIdInSessionContext(SessionContext);
                Meta.Writable.Update(rule, SessionContext);
                return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
            }


            return DateTime.MinValue;
        }

        [WebMethod]
        public DateTime DisableValidationOnSaveRule(string tableRef, string expression, bool disable, int expressionWidth) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            // One status object is created and reused for every printing call in the search below.
            ExpressionStatus.Status rulestatus = new ExpressionStatus.Status(SessionContext, tableRef);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);
            RuleMetaData rule = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            // The client must send the same width it used to display the text, since the width
            // changes where the printed text wraps and so whether the comparison matches. Only the
            // first matching rule is toggled.
            ValidationOnSaveRule foundRule = rule.ValidationOnSave.Where(r => DataLayer.Expressions.ExpressionPrinter.ExpressionToString(r.ValidationExpression, SessionContext, null, expressionWidth, rulestatus) == expression).FirstOrDefault();

            if (foundRule == null) {
                throw new ApplicationException("Rule not found.");
            }

            foundRule.Disable = disable;
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Meta.Writable.Update(rule, SessionContext);
            return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
        }

        /// <summary>
        /// Looks the field up in the writable table metadata and converts its database type and
        /// scale into a JavaScript type name.
        /// </summary>
        private string GetFieldType(string tableRef, string fieldName) {
            // Reads TableMetaData from the writable store, keyed by field name in Fields.
            FieldMetaData field = Meta.Writable.Get<TableMetaData>(tableRef, SessionContext).Fields[fieldName];
            return DBDataTypeConversion.DBTypeToJavaScriptType(field.DataType, field.Scale);
        }

        /// <summary>
        /// Add/Edit calculated field rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName">Field that receives the calculated value</param>
        /// <param name="condition">When the value is calculated</param>
        /// <param name="expression"></param>
        /// <param name="recalculateOnLoad"></param>
        /// <returns>Saved rule and last modification date of the table</returns>
        [WebMethod(Description = "Add/Edit calculated field rule", EnableSession = true)]
        public UpdateCalculatedRuleResponse SaveCalculatedField (string tableRef, string fieldName,
            CalculatedType condition, string expression, bool recalculateOnLoad, bool disable, string ruleName,
            string description) {
            // Calculated rules are stored on TableMetaData, keyed by field name, rather than in
            // RuleMetaData, so this method saves the table metadata itself.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // No lastModified check runs here: the latest table metadata is changed and saved
            // whatever the client loaded.
            ExpressionMetaData expr = ExpressionController.ParseJSON(expression);
            TableMetaData table = Meta.Writable.Get<TableMetaData>(tableRef, SessionContext);
            FieldCalculateRule calculateRule = null;
            string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

            if (string.IsNullOrEmpty(ruleName)) {
                // Example default name: tableRef "Change#" and field "Total" give "Calculation
                // Rule for Change.Total".
                ruleName = string.Format("Calculation Rule for {0}.{1}", verboseTableRef, fieldName);
            }

            // When the field does not exist, nothing is changed or saved, yet the response below
            // still reports ok with a null rule and the loaded table's LastModified.
            if (table.Fields.ContainsKey(fieldName)) {
                // An existing rule for the field is edited in place and checked against Update
                // permission; otherwise a new one is checked against Create.
                if (table.CalculatedRules.ContainsKey(fieldName)) {
                    MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Update, SessionContext, null);
                    calculateRule = table.CalculatedRules[fieldName];
                    calculateRule.Calculated = condition;
                    calculateRule.CalculatedExpression = expr;
                    calculateRule.RecalculateOnLoad = recalculateOnLoad;
                    calculateRule.Name = ruleName;
                    calculateRule.Description = description;
                }
                else {
                    MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Create, SessionContext, null);
                    calculateRule = new FieldCalculateRule {
                        Calculated = condition,
                        CalculatedExpression = expr,
                        RecalculateOnLoad = recalculateOnLoad,
                        Name = ruleName,
                        Description = description
                    };
                    table.CalculatedRules.Add(fieldName, calculateRule);
                }

                // table is replaced by the result of Update, so the response carries the timestamp
                // after saving.
                table = Meta.Writable.Update(table, SessionContext);
            }

            // Returns the saved rule object itself together with the field name, so the client can
            // refresh that one entry.
            return new UpdateCalculatedRuleResponse {
                ok = true,
                rule = calculateRule,
                name = fieldName,
                tablelastmodifieddate = table.LastModified
            };
        }

        /// <summary>
        /// Add/Edit read only rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="oldFieldName">FieldName of the rule to edit, Null or Empty if this rule is new</param>
        /// <param name="newFieldName"></param>
        /// <param name="expression"></param>
        /// <param name="lastModified">Needed to check if the data has changed before last load</param>
        /// <param name="disable"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Add/Edit Read Only rule", EnableSession = true)]
        public UpdateDefResponse SaveReadOnlyRule (string tableRef, string oldFieldName, string newFieldName,
            string expression, DateTime lastModified, bool disable, string ruleName, string description, bool isStrictReadOnly) {
            // The read-only rule lives in three maps keyed by field name: ReadOnlyExpressions for
            // the condition, ReadOnlyDisabled and ReadOnlyStrict for the flags.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Op op = string.IsNullOrEmpty(oldFieldName) ? Op.Create : Op.Update;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, op, SessionContext, null);
            ExpressionMetaData expr = null;

            // An empty expression is allowed: no condition is stored, but the disabled and strict
            // flags are still written for newFieldName.
            if (!string.IsNullOrEmpty(expression)) {
                expr = ExpressionController.ParseJSON(expression);
            }

            string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

            if (string.IsNullOrEmpty(ruleName)) {
                ruleName = string.Format("Read-Only Rule for {0}.{1} (Default)", verboseTableRef, newFieldName);
            }

            if (expr != null) {
                // Name and description are kept on the expression object, since this rule type has
                // no separate rule object.
                expr.Name = ruleName;
                expr.Description = description;
            }

            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            // Unlike SaveInitRule, the conflict check comes before any change, so a conflict
            // returns with the metadata untouched.
            if (lastModified != allRules.LastModified) {
                return new UpdateDefResponse {
                    ok = false,
                    message = "Data conflict please reload the page",
                    lastmodifieddate = lastModified
                };
            }

            if (!string.IsNullOrEmpty(oldFieldName)) {
                // The old entry is removed first, from whichever maps the helper clears, so an
                // edit can rename the field or keep the same name and add it again below.
                RuleDesignerHelper.DeleteReadOnlyRuleFromCollection(allRules, oldFieldName);
            }

            if (expr != null) {
                allRules.ReadOnlyExpressions.Add(newFieldName, expr);
            }

            // Unlike DisableReadRule, this stores false as well as true for the field, so the map
            // can hold explicit false entries after a save.
            if (allRules.ReadOnlyDisabled == null) {
                allRules.ReadOnlyDisabled = new Dictionary<string, bool>();
            }

            allRules.ReadOnlyDisabled[newFieldName] = disable;

            // The strict flag is stored for every saved field, true or false, in a map created on
            // first use.
            if (allRules.ReadOnlyStrict == null) {
                allRules.ReadOnlyStrict = new Dictionary<string, bool>();
            }

            allRules.ReadOnlyStrict[newFieldName] = isStrictReadOnly;

            Meta.Writable.Update(allRules, SessionContext);
            // The business object state is refreshed first, then the rules are read again so the
            // response has the new rule timestamp.
            TableMetaData retVal = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            return new UpdateDefResponse {
                ok = true,
                lastmodifieddate = allRules.LastModified,
                tablelastmodifieddate = retVal.LastModified
            };
        }

        /// <summary>
        /// Shared save path for the form override rules: it parses the expression, loads or creates
        /// the override record, lets the caller's delegate change it, persists it, and refreshes
        /// the business object state.
        /// </summary>
        private UpdateDefResponse UpdateOverrideFields (string tableRef, string formRef, string expression,
            string newFieldName, string ruleName, UpdateOverrideDictionary dataUpdater) {
            ExpressionMetaData expr = null;

            // An empty expression gives a null expr, which the delegate must accept.
            if (!string.IsNullOrEmpty(expression)) {
                expr = ExpressionController.ParseJSON(expression);
            }

            bool insert = false;
            RuleOverrideMetaData allRulesOverride = Meta.Get<RuleOverrideMetaData>(Meta.Writable, tableRef, formRef,
                SessionContext);

            // When the form has no override yet, a new record keyed by tableRef and formRef is
            // built and will be inserted instead of updated.
            if (allRulesOverride == null) {
                allRulesOverride = new RuleOverrideMetaData {
                    TableRef = tableRef,
                    OverrideKey = formRef
                };
                insert = true;
            }

            // With no delegate the record is persisted unchanged, which still creates it when it
            // did not exist.
            if (dataUpdater != null) {
                dataUpdater(expr, allRulesOverride);
            }

            // The choice between Insert and Update follows whether the record existed when loaded.
            if (insert) {
                Meta.Writable.Insert(allRulesOverride, SessionContext);
            }
            else {
                Meta.Writable.Update(allRulesOverride, SessionContext);
            }

            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            // Override saves return only the table timestamp; no lastmodifieddate is set, and no
            // conflict check is made against one.
            return new UpdateDefResponse {
                ok = true,
                tablelastmodifieddate = table.LastModified
            };
        }

        /// <summary>
        /// Add/Edit read only override rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="oldFieldName">FieldName of the rule to edit, Null or Empty if this rule is new</param>
        /// <param name="newFieldName"></param>
        /// <param name="expression"></param>        
        /// <param name="disable"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Add/Edit Read Only Override rule", EnableSession = true)]
        public UpdateDefResponse SaveReadOnlyOverrideRule (string tableRef, string formRef, string oldFieldName,
            string newFieldName, string expression, bool disable, string ruleName, string description,
            bool completeOverride, bool isStrictReadOnly) {
            // Saves a read-only rule for one form. The guards and permission check run here, and
            // the shared helper does the loading and saving.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
	        ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Op op = string.IsNullOrEmpty(oldFieldName) ? Op.Create : Op.Update;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, op, SessionContext, null);
            string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

            if (string.IsNullOrEmpty(ruleName)) {
                // Example default name: tableRef "Incident", field "Status", formRef
                // "IncidentForm" give "Read-only Rule for Incident.Status (IncidentForm)".
                ruleName = string.Format("Read-only Rule for {0}.{1} ({2})", verboseTableRef, newFieldName,
                    formRef);
            }

            return UpdateOverrideFields(tableRef, formRef, expression, newFieldName, ruleName,
                (expr, allRulesOverride) => {

                    // Removing the old key first lets the edit rename the field, or add the same
                    // field again in the Add below.
                    if (!string.IsNullOrEmpty(oldFieldName)) {
                        allRulesOverride.ReadOnly.Remove(oldFieldName);
                    }

                    if (expr != null) {
                        expr.Name = ruleName;
                        expr.Description = description;
                    }

                    // The entry is added even when expr is null, so the form can hold a read-only
                    // entry with no condition.
                    allRulesOverride.ReadOnly.Add(newFieldName, expr);

                    // Disabled markers follow the true-only convention: a true entry is added, or
                    // the key is removed and an empty map becomes null.
                    if (disable) {
                        if (allRulesOverride.ReadOnlyDisabled == null) {
                            allRulesOverride.ReadOnlyDisabled = new Dictionary<string, bool>();
                        }

                        allRulesOverride.ReadOnlyDisabled[newFieldName] = true;
                    }
                    else {
                        if (allRulesOverride.ReadOnlyDisabled != null &&
                            allRulesOverride.ReadOnlyDisabled.ContainsKey(newFieldName)) {
                            allRulesOverride.ReadOnlyDisabled.Remove(newFieldName);

                            if (allRulesOverride.ReadOnlyDisabled.Count == 0) {
                                allRulesOverride.ReadOnlyDisabled = null;
                            }
                        }
                    }

                    if (allRulesOverride.ReadOnlyStrict == null) {
                        allRulesOverride.ReadOnlyStrict = new Dictionary<string, bool>();
                    }

                    allRulesOverride.ReadOnlyStrict[newFieldName] = isStrictReadOnly;

                    // The complete-override list is checked case-insensitively before adding, so
                    // "Status" is not added again when "status" is already present; removal uses
                    // the list's own matching.
                    if (completeOverride) {
                        if (!allRulesOverride.ReadOnlyCompleteOverride.Contains(newFieldName,
                            StringComparer.OrdinalIgnoreCase)) {
                            allRulesOverride.ReadOnlyCompleteOverride.Add(newFieldName);
                        }
                    }
                    else {
                        allRulesOverride.ReadOnlyCompleteOverride.Remove(newFieldName);
                    }
                }
            );
        }

        /// <summary>
        /// Add/Edit required override rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="oldFieldName">FieldName of the rule to edit, Null or Empty if this rule is new</param>
        /// <param name="newFieldName"></param>
        /// <param name="expression"></param>        
        /// <param name="disable"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Add/Edit Required Override rule", EnableSession = true)]
        public UpdateDefResponse SaveRequiredOverrideRule (string tableRef, string formRef, string oldFieldName,
            string newFieldName, string expression, bool disable, string ruleName, string description,
            bool completeOverride) {
            // The required counterpart of SaveReadOnlyOverrideRule: the same delegate steps on the
            // Required maps, without a strict flag.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Op op = string.IsNullOrEmpty(oldFieldName) ? Op.Create : Op.Update;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, op, SessionContext, null);
            string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

            if (string.IsNullOrEmpty(ruleName)) {
                ruleName = string.Format("Required Rule for {0}.{1} ({2})", verboseTableRef, newFieldName,
                    formRef);
            }

            return UpdateOverrideFields(tableRef, formRef, expression, newFieldName, ruleName,
                (expr, allRulesOverride) => {
                    if (!string.IsNullOrEmpty(oldFieldName)) {
                        // Removing oldFieldName first lets the rule be renamed, or keep its name
                        // and be added again below.
                        allRulesOverride.Required.Remove(oldFieldName);
                    }

                    if (expr != null) {
                        expr.Name = ruleName;
                        expr.Description = description;
                    }

                    // As with read-only overrides, a null expression is stored as the entry for
                    // newFieldName.
                    allRulesOverride.Required.Add(newFieldName, expr);

                    // Disabled entries follow the true-only convention, and an empty map becomes
                    // null.
                    if (disable) {
                        if (allRulesOverride.RequiredDisabled == null) {
                            allRulesOverride.RequiredDisabled = new Dictionary<string, bool>();
                        }

                        allRulesOverride.RequiredDisabled[newFieldName] = true;
                    }
                    else {
                        if (allRulesOverride.RequiredDisabled != null &&
                            allRulesOverride.RequiredDisabled.ContainsKey(newFieldName)) {
                            allRulesOverride.RequiredDisabled.Remove(newFieldName);

                            if (allRulesOverride.RequiredDisabled.Count == 0) {
                                allRulesOverride.RequiredDisabled = null;
                            }
                        }
                    }

                    // Case-insensitive membership check before adding, so field names differing
                    // only in case are not listed twice.
                    if (completeOverride) {
                        if (!allRulesOverride.RequiredCompleteOverride.Contains(newFieldName,
                            StringComparer.OrdinalIgnoreCase)) {
                            allRulesOverride.RequiredCompleteOverride.Add(newFieldName);
                        }
                    }
                    else {
                        allRulesOverride.RequiredCompleteOverride.Remove(newFieldName);
                    }
                }
            );
        }

        /// <summary>
        /// Add/Edit initialization override rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="oldFieldName">FieldName of the rule to edit, Null or Empty if this rule is new</param>
        /// <param name="newFieldName"></param>
        /// <param name="expression"></param>        
        /// <param name="disable"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Add/Edit Read Only Override rule", EnableSession = true)]
        public UpdateDefResponse SaveInitOverrideRule (string tableRef, string formRef, string oldFieldName,
            string newFieldName, string expression, bool disable, string ruleName, string description) {
            // Override initialization rules are a list of FieldOverrideRule objects rather than a
            // map, so editing is done by finding and changing the entry in place.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Op op = string.IsNullOrEmpty(oldFieldName) ? Op.Create : Op.Update;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, op, SessionContext, null);
            string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

            if (string.IsNullOrEmpty(ruleName)) {
                ruleName = string.Format("Initialization Rule for {0}.{1} ({2})", verboseTableRef, newFieldName,
                    formRef);
            }

            return UpdateOverrideFields(tableRef, formRef, expression, newFieldName, ruleName,
                (expr, allRulesOverride) => {
                    // newField is true when an existing entry was found and updated, despite its
                    // name; when false, a new entry is appended.
                    bool newField = false;

                    if (!string.IsNullOrEmpty(oldFieldName)) {
                        // Only the first entry with the old field name is updated; changing its
                        // properties inside the loop is safe because the list is not modified and
                        // the loop breaks right after.
                        foreach (FieldOverrideRule cycRule in allRulesOverride.DefaultValues.Where(cycRule =>
                            cycRule.FieldName == oldFieldName)) {
                            newField = true;
                            cycRule.FieldName = newFieldName;
                            cycRule.Expression = expr;
                            cycRule.Disable = disable;
                            cycRule.Name = ruleName;
                            cycRule.Description = description;
                            break;
                        }
                    }

                    // When oldFieldName is empty, or it names no entry in this form's override, a
                    // new entry is added for newFieldName.
                    if (!newField) {
                        allRulesOverride.DefaultValues.Add(new FieldOverrideRule {
                            FieldName = newFieldName,
                            Expression = expr,
                            Disable = disable,
                            Name = ruleName,
                            Description = description
                        });
                    }
                }
            );
        }

        /// <summary>
        /// Add/Edit saving rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="oldFieldName">FieldName of the rule to edit, Null or Empty if this rule is new</param>
        /// <param name="newFieldName"></param>
        /// <param name="expression"></param>
        /// <param name="lastModified">Needed to check if the data has changed before last load</param>
        /// <param name="disable"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Add/Edit saving rule", EnableSession = true)]
        public UpdateDefResponse SaveSavingRule (string tableRef, string oldFieldName, string newFieldName,
            string expression, DateTime lastModified, bool disable, string ruleName, string description) {
            // Saves a before-save rule, with the same conflict check and create-or-edit split as
            // SaveInitRule but on BeforeSaveValues.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Op op = string.IsNullOrEmpty(oldFieldName) ? Op.Create : Op.Update;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, op, SessionContext, null);
            // The returned type name is not used; the call still looks the field up in the
            // writable table metadata before any rule is built.
            GetFieldType(tableRef, newFieldName);
            ExpressionMetaData expr = ExpressionController.ParseJSON(expression);
            string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

            if (string.IsNullOrEmpty(ruleName)) {
                // Example default name: tableRef "Problem#" and field "Resolution" give
                // "Before-save Rule for Problem.Resolution".
                ruleName = string.Format("Before-save Rule for {0}.{1}", verboseTableRef, newFieldName);
            }

            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            DateTime tableLastModifiedDate = DateTime.Now;

            // The conflict check wraps all the changes, so a conflict leaves BeforeSaveValues
            // untouched.
            if (lastModified == allRules.LastModified) {
                if (!string.IsNullOrEmpty(oldFieldName)) {
                    // Unlike the initialization helper, the before-save helper also receives the
                    // session context.
                    RuleDesignerHelper.UpdateSavingRuleInCollection(allRules.BeforeSaveValues, oldFieldName,
                        newFieldName, expr, disable, ruleName, description, SessionContext);
                }
                else {
                    // New before-save rules go to the end of the list, after the existing ones.
                    allRules.BeforeSaveValues.Add(new FieldRule {
                        FieldName = newFieldName,
                        Expression = expr,
                        Disable = disable,
                        Name = ruleName,
                        Description = description
                    });
                }

                Meta.Writable.Update(allRules, SessionContext);
                tableLastModifiedDate = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef)
                    .LastModified;
            }
            else {
                // On conflict the client's lastModified is echoed back with ok false.
                return new UpdateDefResponse {
                    ok = false,
                    message = "Data conflict please reload the page",
                    lastmodifieddate = lastModified
                };
            }

            // The rules are read again so the response has their new LastModified.
            allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            return new UpdateDefResponse {
                ok = true,
                lastmodifieddate = allRules.LastModified,
                tablelastmodifieddate = tableLastModifiedDate
            };
        }

        /// <summary>
        /// Add/Edit regex validation rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="oldFieldName">FieldName of the rule to edit, Null or Empty if this rule is new</param>
        /// <param name="newFieldName"></param>
        /// <param name="expression"></param>
        /// <param name="message"></param>
        /// <param name="lastModified">Needed to check if the data has changed before last load</param>
        /// <param name="disable"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Add/Edit regex validation rule", EnableSession = true)]
        public UpdateDefResponse SaveRegExValidationRule(string tableRef, string oldFieldName, string newFieldName,
            string expression, string message, DateTime lastModified, bool disable, string ruleName, string description) {
            // Saves a regex rule keyed by field name; the pattern and message are plain strings
            // and are not parsed as expressions.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Op op = string.IsNullOrEmpty(oldFieldName) ? Op.Create : Op.Update;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, op, SessionContext, null);
            // The field is looked up before anything else is built; the returned type name is not
            // used.
            GetFieldType(tableRef, newFieldName);
            string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

            if (string.IsNullOrEmpty(ruleName)) {
                ruleName = string.Format("Regular Expression Validation Rule for {0}.{1}", verboseTableRef,
                    newFieldName);
            }

            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            // The map is created on the loaded copy when missing; this is saved only if the
            // conflict check below passes.
            if (allRules.RegExValidationRules == null)
                allRules.RegExValidationRules = new Dictionary<string, RegExValidationRule>();

            DateTime tableLastModifiedDate = DateTime.Now;

            if (lastModified == allRules.LastModified) {
                if (!string.IsNullOrEmpty(oldFieldName)) {
                    RuleDesignerHelper.UpdateRegExValidationRuleInCollection(allRules.RegExValidationRules,
                        oldFieldName, newFieldName, expression, message, disable, ruleName, description);
                }
                else {
                    // The field name is both the dictionary key and a property of the rule, and
                    // both are set to newFieldName.
                    allRules.RegExValidationRules.Add(newFieldName, new RegExValidationRule {
                        FieldName = newFieldName,
                        Expression = expression,
                        Message = message,
                        Disable = disable,
                        Name = ruleName,
                        Description = description
                    });
                }
                Meta.Writable.Update(allRules, SessionContext);
                tableLastModifiedDate = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef)
                    .LastModified;
            }
            else {
                // Same conflict response as the other save methods.
                return new UpdateDefResponse {
                    ok = false,
                    message = "Data conflict please reload the page",
                    lastmodifieddate = lastModified
                };
            }

            allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            return new UpdateDefResponse {
                ok = true,
                lastmodifieddate = allRules.LastModified,
                tablelastmodifieddate = tableLastModifiedDate
            };
        }

        /// <summary>
        /// Add/Edit validation on save rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="oldExpression">Expression of the rule to edit, Null or Empty if this rule is new</param>
        /// <param name="expression"></param>
        /// <param name="onInsert"></param>
        /// <param name="onUpdate"></param>
        /// <param name="message"></param>
        /// <param name="lastModified">Needed to check if the data has changed before last load</param>
        /// <param name="ruleName"></param>
        /// <param name="description"></param>
        /// <param name="disabled"></param>
        /// <param name="expressionWidth"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Add/Edit validation on save rule", EnableSession = true)]
        public UpdateDefResponse SaveValidationOnSaveRule(string tableRef, string oldExpression, string expression, bool onInsert, bool onUpdate,
            string message, DateTime lastModified, string ruleName, string description, bool disabled, int expressionWidth) {
           
            // Validation-on-save rules have no key, so rules are matched by their expression, both
            // as a parsed tree and as printed text. The duplicate checks below run before the
            // lastModified conflict check.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // oldExpression holds the printed text of the rule being edited; when empty, a new
            // rule is created.
            Op op = string.IsNullOrEmpty(oldExpression) ? Op.Create : Op.Update;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, op, SessionContext, null);

            // An empty expression is refused before any parsing or loading.
            if (string.IsNullOrEmpty(expression)) {
                return new UpdateDefResponse {
                    ok = false,
                    message = "Please provide a valid expression.",
                    lastmodifieddate = lastModified
                };
            }

            ExpressionMetaData expr = ExpressionController.ParseJSON(expression);
            // The message is parsed as an expression too, so it can be computed rather than fixed
            // text.
            ExpressionMetaData msgExpr = ExpressionController.ParseJSON(message);

            // This status object is used only to print the new expression for the text comparison
            // below.
            ExpressionStatus.Status rulestatus = new ExpressionStatus.Status(SessionContext, tableRef)
            {
                // By default, the detailed validation will be false, but for this function, set it to "true" to confirm that the expressions pass all basic validation as well
                doDetailedValidation = true
            };

            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            if (allRules.ValidationOnSave == null) {
                allRules.ValidationOnSave = new List<ValidationOnSaveRule>();
            }

            //Check for the Expression first, then update the MessageExpression
            ValidationOnSaveRule existingRule = null;
            // Looks for a stored rule whose validation expression equals the submitted one as a
            // tree. SingleOrDefault throws when more than one stored rule matches.
            existingRule = allRules.ValidationOnSave.SingleOrDefault(r => expr.ExpressionEquals(RuleDesignerHelper.GetExpression(r.ValidationExpression,tableRef, SessionContext)));
            string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

            // Creating a rule whose expression already exists is refused.
            if (string.IsNullOrEmpty(oldExpression) && existingRule != null) 
            {
                return new UpdateDefResponse
                {
                    ok = false,
                    message = "Validation rule with the same expression already exists.",
                    lastmodifieddate = lastModified
                };
            }

            // The new expression is printed at a fixed width of 80, and all whitespace is then
            // removed from both texts, so the comparison does not depend on line wrapping.
            // Example: "a = 1\r\nand b = 2" becomes "a=1andb=2".
            string currentRuleText = DataLayer.Expressions.ExpressionPrinter.ExpressionToString(expr, SessionContext, null, 80, rulestatus);
            currentRuleText = currentRuleText.Replace("\r\n", "").Replace("\n", "");
            string newRuleText = (oldExpression ?? string.Empty).Replace("\r\n", "").Replace("\n", "");
            currentRuleText = Regex.Replace(currentRuleText, @"\s", "");
            newRuleText = Regex.Replace(newRuleText, @"\s", "");
            
            // This branch is an edit where the submitted expression equals the one being edited.
            // Any other expression match means the edit would copy another rule and is refused in
            // the else branch.
            if (existingRule != null && currentRuleText.Equals(newRuleText, StringComparison.OrdinalIgnoreCase))
            {
                // doNothing becomes true when something differs: the insert or update flags, then
                // the message, then name or description compared case-insensitively. When it stays
                // false, nothing changed and the method returns ok without writing.
                bool doNothing = (onInsert != existingRule.CheckOnInsert || onUpdate != existingRule.CheckOnUpdate);

                if (!doNothing) doNothing = !msgExpr.ExpressionEquals(RuleDesignerHelper.GetExpression(existingRule.MessageExpression, tableRef, SessionContext));
                if (!doNothing && existingRule != null) doNothing = !string.Equals(existingRule.Name, ruleName, StringComparison.OrdinalIgnoreCase) || !string.Equals(existingRule.Description, description, StringComparison.OrdinalIgnoreCase);
                if (!doNothing) return new UpdateDefResponse
                {
                    ok = true,
                    lastmodifieddate = lastModified
                };
            }
            else if (existingRule != null) 
            {
                return new UpdateDefResponse
                {
                    ok = false,
                    message = "Validation rule with the same expression already exists.",
                    lastmodifieddate = lastModified
                }; 
            }

            // The conflict check runs only after the duplicate checks, so a duplicate is reported
            // even when the data is stale.
            if (lastModified != allRules.LastModified) {
                return new UpdateDefResponse {
                    ok = false,
                    message = "Rules in this business object have been updated while you were editing. Please reload the page and try again.",
                    lastmodifieddate = lastModified
                };
            }

            if (!string.IsNullOrEmpty(oldExpression)) {
                try {
                    // The helper finds the rule by its old printed text at expressionWidth; a SaaS
                    // ExceptionBase it throws becomes a failed response instead of an error.
                    RuleDesignerHelper.UpdateValidationOnSaveRuleInCollection(tableRef, allRules.ValidationOnSave, oldExpression, expr, onInsert, onUpdate, msgExpr, ruleName, description, expressionWidth, disabled, SessionContext);
                }
                catch (SaaS.Exceptions.ExceptionBase eb) {
                    return new UpdateDefResponse {
                        ok = false,
                        message = eb.Message,
                        lastmodifieddate = lastModified
                    };
                }
            }
            else {
                // A second duplicate check for new rules compares printed text at expressionWidth,
                // case-insensitively, and the message quotes the offending text.
                string exprText = DataLayer.Expressions.ExpressionPrinter.ExpressionToString(expr, SessionContext, null, expressionWidth, null);
                if (allRules.ValidationOnSave.Any(r => string.Equals(exprText, DataLayer.Expressions.ExpressionPrinter.ExpressionToString(r.ValidationExpression, SessionContext, null, expressionWidth, null), StringComparison.OrdinalIgnoreCase))) {
                    return new UpdateDefResponse {
                        ok = false,
                        message = string.Format("Validation rule with expression '{0}' already exists.", exprText),
                        lastmodifieddate = lastModified
                    };
                }

                var validationOnSaveRule = new ValidationOnSaveRule {
                    CheckOnInsert = onInsert,
                    CheckOnUpdate = onUpdate,
                    MessageExpression = msgExpr,
                    ValidationExpression = expr,
                    Name = ruleName,
                    Description = description,
                    Disable = disabled
                };

                allRules.ValidationOnSave.Add(validationOnSaveRule);
            }

            // Every unnamed rule, not just the new one, gets a name from its position, starting at
            // 1. Example: an unnamed third rule on "Incident#" becomes "Validation Rule 3 in
            // Incident".
            for (int i = 0; i < allRules.ValidationOnSave.Count; i++) {
                if (string.IsNullOrEmpty(allRules.ValidationOnSave[i].Name)) {
                    allRules.ValidationOnSave[i].Name = string.Format("Validation Rule {0} in {1}", i + 1, verboseTableRef);
                }
            }

            // allRules is replaced by the result of Update, so lastmodifieddate reflects this save
            // without reading again.
            allRules = Meta.Writable.Update(allRules, SessionContext);
            TableMetaData retVal = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return new UpdateDefResponse
            {
                ok = true,
                lastmodifieddate = allRules.LastModified,
                tablelastmodifieddate = retVal.LastModified
            };
        }

        /// <summary>
        /// Add/Edit required rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="oldFieldName">FieldName of the rule to edit, Null or Empty if this rule is new</param>
        /// <param name="newFieldName"></param>
        /// <param name="expression"></param>
        /// <param name="lastModified">Needed to check if the data has changed before last load</param>
        /// <param name="disable"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Add/Edit Required rule", EnableSession = true)]
        public UpdateDefResponse SaveRequiredRule (string tableRef, string oldFieldName, string newFieldName,
            string expression, DateTime lastModified, bool disable, string ruleName, string description) {
            // The required counterpart of SaveReadOnlyRule: an optional expression in
            // RequiredExpressions plus a disabled flag in RequiredDisabled.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Op op = string.IsNullOrEmpty(oldFieldName) ? Op.Create : Op.Update;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, op, SessionContext, null);
            ExpressionMetaData expr = null;

            if (!string.IsNullOrEmpty(expression)) {
                expr = ExpressionController.ParseJSON(expression);
            }

            // The default name and the name and description are applied only when there is an
            // expression, since they are stored on the expression object.
            if (expr != null) {
                string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

                if (string.IsNullOrEmpty(ruleName)) {
                    // Example default name: tableRef "Incident" and field "Category" give
                    // "Required Rule for Incident.Category (Default)".
                    ruleName = string.Format("Required Rule for {0}.{1} (Default)", verboseTableRef,
                        newFieldName);
                }

                expr.Name = ruleName;
                expr.Description = description;
            }

            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            // Checked before any change, so a conflict leaves the rules untouched.
            if (lastModified != allRules.LastModified) {
                return new UpdateDefResponse {
                    ok = false,
                    message = "Data conflict please reload the page",
                    lastmodifieddate = lastModified
                };
            }

            if (!string.IsNullOrEmpty(oldFieldName)) {
                // Removing the old rule first allows renaming, and allows adding the same field
                // name again below.
                RuleDesignerHelper.DeleteRequiredRuleFromCollection(allRules, oldFieldName);
            }

            if (expr != null) {
                allRules.RequiredExpressions.Add(newFieldName, expr);
            }

            if (allRules.RequiredDisabled == null) {
                allRules.RequiredDisabled = new Dictionary<string, bool>();
            }

            // Stores true or false explicitly for the field, unlike the true-only convention of
            // DisableRequiredRule.
            allRules.RequiredDisabled[newFieldName] = disable;
            Meta.Writable.Update(allRules, SessionContext);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            return new UpdateDefResponse {
                ok = true,
                lastmodifieddate = allRules.LastModified,
                tablelastmodifieddate = table.LastModified
            };
        }

        /// <summary>
        /// Add/Edit editing rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="oldChangedFieldName">FieldName of the rule to edit, Null or Empty if this rule is new</param>
        /// <param name="oldSetFieldName"></param>
        /// <param name="newChangedFieldName"></param>
        /// <param name="newSetFieldName"></param>
        /// <param name="expression"></param>
        /// <param name="onlyEmpty"></param>
        /// <param name="cascade"></param>
        /// <param name="lastModified">Needed to check if the data has changed before last load</param>
        /// <param name="disable"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Add/Edit editing rule", EnableSession = true)]
        public UpdateDefResponse SaveEditRule (string tableRef, string oldChangedFieldName, string oldSetFieldName,
            string newChangedFieldName, string newSetFieldName, string expression, bool onlyEmpty, bool cascade,
            DateTime lastModified, bool disable, string ruleName, string description) {
            // Saves an editing rule, which sets newSetFieldName when newChangedFieldName changes;
            // both fields must exist in the table.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            Op op = string.IsNullOrEmpty(oldChangedFieldName) ? Op.Create : Op.Update;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, op, SessionContext, null);
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            // Table metadata is loaded so both field names can be checked before the rule is
            // saved.
            TableMetaData table = Meta.Writable.Get<TableMetaData>(tableRef, SessionContext);

            if (table == null) {
                throw new Exception(string.Format("Business object was not found: {0}", tableRef));
            }

            // Both field checks throw a plain Exception naming the missing field and the business
            // object.
            if (!table.Fields.ContainsKey(newChangedFieldName)) {
                throw new Exception(string.Format("Field {0} was not found in business object {1}", newChangedFieldName,
                    tableRef));
            }

            if (!table.Fields.ContainsKey(newSetFieldName)) {
                throw new Exception(string.Format("Field {0} was not found in business object {1}", newSetFieldName,
                    tableRef));
            }

            FieldMetaData chgFld = table.Fields[newChangedFieldName];
            FieldMetaData setFld = table.Fields[newSetFieldName];
            string idFieldName = "";

            if (table.ValidatedFields.ContainsKey(newChangedFieldName)) {
                string validationListRef = table.ValidatedFields[newChangedFieldName].ValidatorRef;
                ValidationListDefinition vl = Meta.Readonly.Get<ValidationListDefinition>(validationListRef,
                    SessionContext);
                idFieldName = vl.TableRef;
            }

            ExpressionMetaData expr = ExpressionController.ParseJSON(expression);
            string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

            if (string.IsNullOrEmpty(ruleName)) {
                // Example default name: table "Incident", set field "Owner", changed field "Team"
                // give "Editing Rule for Incident.Owner on update of Team".
                ruleName = string.Format("Editing Rule for {0}.{1} on update of {2}", verboseTableRef,
                    newSetFieldName, newChangedFieldName);
            }

            // The conflict check comes after field validation but before any change to AutoFill.
            if (lastModified != allRules.LastModified) {
                return new UpdateDefResponse {
                    ok = false,
                    message = "Data conflict please reload the page",
                    lastmodifieddate = lastModified
                };
            }

            // The old rule is removed only when both old keys are given; otherwise the call is
            // treated as adding a new rule.
            if (!string.IsNullOrEmpty(oldChangedFieldName) && !string.IsNullOrEmpty(oldSetFieldName)) {
                RuleDesignerHelper.DeleteEditRuleFromCollection(allRules.AutoFill, oldChangedFieldName,
                    oldSetFieldName);
            }

            // The helper adds the rule under the two keys together with its only-empty, cascade
            // and disable options.
            RuleDesignerHelper.AddEditRuleToCollection(allRules.AutoFill, newChangedFieldName, newSetFieldName, expr,
                onlyEmpty, cascade, disable, ruleName, description);

            Meta.Writable.Update(allRules, SessionContext);
            TableMetaData tableUpdated = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            return new UpdateDefResponse {
                ok = true,
                lastmodifieddate = allRules.LastModified,
                tablelastmodifieddate = tableUpdated.LastModified
            };
        }

        /// <summary>
        /// Add/Edit final state rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="expression"></param>
        /// <param name="exceptFields"></param>
        /// <param name="lastModified">Needed to check if the data has changed before last load</param>
        /// <param name="ruleName"></param>
        /// <param name="description"></param>
        /// <param name="disable"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Add/Edit final state rule", EnableSession = true)]
        public UpdateDefResponse SaveFinalStateRule (string tableRef, string expression,
            List<string> exceptFields, DateTime lastModified, string ruleName, string description, bool disable) {
            // A table has at most one final-state rule. It is created on first save, and later
            // saves replace all of its fields.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            // The operation depends on whether the table already has a final-state rule, so the
            // first save needs Create permission and later saves Update.
            Op op = allRules.FinalStateRule == null ? Op.Create : Op.Update;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, op, SessionContext, null);
            string verboseTableRef = tableRef.EndsWith("#") ? tableRef.TrimEnd('#') : tableRef;

            if (string.IsNullOrEmpty(ruleName)) {
                ruleName = $"Final State Rule for {verboseTableRef}";
            }

            // The empty rule is created on the loaded copy before the conflict check, and is saved
            // only if that check passes.
            if (allRules.FinalStateRule == null) {
                allRules.FinalStateRule = new FinalStateRule();
            }

            ExpressionMetaData expr = ExpressionController.ParseJSON(expression);

            if (lastModified == allRules.LastModified) {
                // The excepted field list sent by the client replaces the stored one entirely.
                allRules.FinalStateRule.Exceptions = exceptFields;
                allRules.FinalStateRule.Expression = expr;
                allRules.FinalStateRule.Name = ruleName;
                allRules.FinalStateRule.Description = description;
                allRules.FinalStateRule.Disable = disable;
                Meta.Writable.Update(allRules, SessionContext);
            }
            else {
                return new UpdateDefResponse {
                    ok = false,
                    message = "Data conflict please reload the page",
                    lastmodifieddate = lastModified
                };
            }

            // Here the rules are read again before the state refresh, so lastmodifieddate is the
            // rule timestamp right after Update.
            allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return new UpdateDefResponse {
                ok = true,
                lastmodifieddate = allRules.LastModified,
                tablelastmodifieddate = table.LastModified
            };
        }

        /// <summary>
        /// Delete initialization rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Delete initialization rule", EnableSession = true)]
        public DateTime DeleteInitRule (string tableRef, string fieldName) {
            // Deletes with no lastModified check; the helper removes the entry from DefaultValues
            // before saving.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Delete, SessionContext, null);
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            RuleDesignerHelper.DeleteInitRuleFromCollection(allRules.DefaultValues, fieldName);
            Meta.Writable.Update(allRules, SessionContext);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            // Returns the business object state timestamp, not the rule timestamp.
            return table.LastModified;
        }

        /// <summary>
        /// Delete initialization override rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Delete read only override rule", EnableSession = true)]
        public DateTime DeleteInitOverrideRule(string tableRef, string formRef, string fieldName) {
            // Deleting for one form either removes the form's own entry or, when the form has
            // none, records a deleted marker so the base rule for that field is tracked as deleted
            // for this form.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Delete, SessionContext, null);
            RuleOverrideMetaData allRulesOverride = Meta.Get<RuleOverrideMetaData>(Meta.Writable, tableRef, formRef,
                SessionContext);
            bool newField = false;
            // A form without an override record gets a new one, inserted at the end.
            bool insert = allRulesOverride == null;

            if (insert) {
                allRulesOverride = new RuleOverrideMetaData {
                    TableRef = tableRef,
                    OverrideKey = formRef
                };
            }

            // Removes the first matching entry. The break right after Remove keeps the loop from
            // continuing over a list that was just changed.
            foreach (FieldOverrideRule cycRule in allRulesOverride.DefaultValues.Where(cycRule =>
                cycRule.FieldName == fieldName)) {
                newField = true;
                allRulesOverride.DefaultValues.Remove(cycRule);
                break;
            }

            // The marker has no expression and IsDeleted set, standing for removal of the base
            // rule's field for this form.
            if (!newField) {
                allRulesOverride.DefaultValues.Add(new FieldOverrideRule {
                    FieldName = fieldName,
                    Expression = null,
                    IsDeleted = true
                });
            }

            if (insert) {
                Meta.Writable.Insert(allRulesOverride, SessionContext);
            }
            else {
                Meta.Writable.Update(allRulesOverride, SessionContext);
            }
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return table.LastModified;
        }

        /// <summary>
        /// Delete read only rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Delete read only rule", EnableSession = true)]
        public DateTime DeleteReadRule (string tableRef, string fieldName) {
            // Removes the read-only rule for the field with the same helper SaveReadOnlyRule uses
            // before re-adding.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Delete, SessionContext, null);
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            RuleDesignerHelper.DeleteReadOnlyRuleFromCollection(allRules, fieldName);
            Meta.Writable.Update(allRules, SessionContext);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return table.LastModified;
        }

        /// <summary>
        /// Delete read only override rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Delete read only override rule", EnableSession = true)]
        public DateTime DeleteReadOverrideRule (string tableRef, string formRef, string fieldName) {
            // Removes the field from the form's ReadOnly map only; the disabled, strict and
            // complete-override entries are left as they are.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Delete, SessionContext, null);
            RuleOverrideMetaData allRulesOverride = Meta.Get<RuleOverrideMetaData>(Meta.Writable, tableRef,
                formRef, SessionContext);

            // Guards only against a null ReadOnly map.
            if (allRulesOverride.ReadOnly != null) {
                allRulesOverride.ReadOnly.Remove(fieldName);
            }

            Meta.Writable.Update(allRulesOverride, SessionContext);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return table.LastModified;
        }

        /// <summary>
        /// Delete required override rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Delete read only override rule", EnableSession = true)]
        public DateTime DeleteRequiredOverrideRule (string tableRef, string formRef, string fieldName) {
            // Removes the field from the form's Required map and saves the override record.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Delete, SessionContext, null);
            RuleOverrideMetaData allRulesOverride = Meta.Get<RuleOverrideMetaData>(Meta.Writable, tableRef,
                formRef, SessionContext);
            allRulesOverride.Required.Remove(fieldName);
            Meta.Writable.Update(allRulesOverride, SessionContext);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return table.LastModified;
        }

        /// <summary>
        /// Delete required rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Delete required rule", EnableSession = true)]
        public DateTime DeleteRequiredRule (string tableRef, string fieldName) {
            // Uses the same helper that SaveRequiredRule uses before re-adding.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Delete, SessionContext, null);
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            RuleDesignerHelper.DeleteRequiredRuleFromCollection(allRules, fieldName);
            Meta.Writable.Update(allRules, SessionContext);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return table.LastModified;
        }

        /// <summary>
        /// Delete editing rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="changedFieldName"></param>
        /// <param name="setFieldName"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Delete editing rule", EnableSession = true)]
        public DateTime DeleteEditRule (string tableRef, string changedFieldName, string setFieldName) {
            // Removes the editing rule identified by its trigger field and its set field.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Delete, SessionContext, null);
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            RuleDesignerHelper.DeleteEditRuleFromCollection(allRules.AutoFill, changedFieldName, setFieldName);
            Meta.Writable.Update(allRules, SessionContext);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return table.LastModified;
        }

        /// <summary>
        /// Delete calculated field
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Delete calculated field", EnableSession = true)]
        public UpdateCalculatedRuleResponse DeleteCalculatedField (string tableRef, string fieldName) {
            // Calculated rules are removed from TableMetaData, like SaveCalculatedField saves them
            // there.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // Stays MinValue when the field has no calculated rule; the response is still ok, and
            // nothing is written.
            DateTime tableLastModifiedDate = DateTime.MinValue;
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Delete, SessionContext, null);
            TableMetaData table = Meta.Writable.Get<TableMetaData>(tableRef, SessionContext);

            if (table.CalculatedRules.ContainsKey(fieldName)) {
                table.CalculatedRules.Remove(fieldName);
                Meta.Writable.Update(table, SessionContext);
                tableLastModifiedDate = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef)
                    .LastModified;
            }

            return new UpdateCalculatedRuleResponse {
                ok = true,
                name = fieldName,
                tablelastmodifieddate = tableLastModifiedDate
            };
        }

        /// <summary>
        /// Delete saving rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Delete saving rule", EnableSession = true)]
        public DateTime DeleteSavingRule (string tableRef, string fieldName) {
            // The helper removes the before-save entry for fieldName before the rules are saved.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Delete, SessionContext, null);
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            RuleDesignerHelper.DeleteSavingRuleFromCollection(allRules.BeforeSaveValues, fieldName);
            Meta.Writable.Update(allRules, SessionContext);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return table.LastModified;
        }

        /// <summary>
        /// Delete regex validation rule
        /// </summary>
        /// <param name="tableRef"></param>
        /// <param name="fieldName"></param>
        /// <returns>Last modification date for this rule, null if error</returns>
        [WebMethod(Description = "Delete regex validation rule", EnableSession = true)]
        public DateTime DeleteRegExValidationRule(string tableRef, string fieldName) {
            // Unlike the other base deletes, a missing rule raises RuleNotFoundException.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Delete, SessionContext, null);
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);

            // The regex map is keyed by field name, so the key check finds the rule directly.
            if (allRules.RegExValidationRules.ContainsKey(fieldName)) {
                allRules.RegExValidationRules.Remove(fieldName);
            }
            else {
                throw new RuleNotFoundException(
                    S._E("Validation rule with field name '{0}' was not found.", fieldName));
            }

            Meta.Writable.Update(allRules, SessionContext);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return table.LastModified;
        }

        [WebMethod(Description = "Delete validation on save rule", EnableSession = true)]
        public DateTime DeleteValidationOnSaveRule(string tableRef, string expression, int ExpressionWidth) {

            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            ExpressionStatus.Status rulestatus = new ExpressionStatus.Status(SessionContext, tableRef);
            MetaDataPermissionsController.ValidateBOPermissions<RuleMetaData>(tableRef, Op.Delete, SessionContext, null);
            RuleMetaData allRules = Meta.Writable.Get<RuleMetaData>(tableRef, SessionContext);
            // Only the first rule whose printed text matches exactly is removed.
            ValidationOnSaveRule rule = allRules.ValidationOnSave.Where(r => DataLayer.Expressions.ExpressionPrinter.ExpressionToString(r.ValidationExpression, SessionContext, null, ExpressionWidth, rulestatus) == expression).FirstOrDefault();

            // No match raises RuleNotFoundException quoting the expression text, and nothing is
            // written.
            if (rule == null) {
                throw new RuleNotFoundException(S._E("Validation rule with expression '{0}' was not found.", expression));
            }

            allRules.ValidationOnSave.Remove(rule);
            Meta.Writable.Update(allRules, SessionContext);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef);
            return table.LastModified;
        }

        /// <summary>
        /// Return list of all rules
        /// </summary>
        /// <param name="tableRef">ID of the table to get the rules from</param>
        /// <param name="expressionAreaWidth">Number of characters per line in the rule expression</param>
        /// <returns>Class with all the rules in the BO</returns>
        [WebMethod(Description = "Return list of all rules", EnableSession = true)]
        public RuleCollection GetAllRules (string tableRef, int expressionAreaWidth) {
            // Builds the full designer model for a table: base rules, every override record of the
            // table, the fields tree and the user business rules.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            IRuleMetaData rules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
            // Loads all override records of the table, not just one form's, so the collection can
            // show which forms override each rule.
            List<IRuleOverrideMetaData> rulesOverride = RuleDesignerController.FindTableRulesOverride(tableRef, SessionContext);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            RuleCollection retVal = RuleDesignerHelper.ParseAllRules(rules, rulesOverride, table, expressionAreaWidth, SessionContext);
            // The fields tree is built with an empty second argument.
            retVal.FieldsTree = DesignerController.GetFieldsTreeData(tableRef, string.Empty, SessionContext);
            retVal.BusinessRules = BusinessRule.GetUserBusinessRules(SessionContext, tableRef);
            // LastModified is set only when rule metadata exists; the client sends this value back
            // as lastModified to the save methods' conflict checks.
            if (rules != null) {
                retVal.LastModified = rules.LastModified;
            }

            return retVal;
        }

        /// <summary>
        /// Return list of all rules with override information
        /// </summary>
        /// <param name="tableRef">ID of the table to get the rules from</param>
        /// <param name="formRef">Override Key to search overrides from </param>
        /// <param name="expressionWidth">Number of characters per line in the rule expression</param>
        /// <returns>Class with all the rules in the BO</returns>
        [WebMethod(Description = "Return list of all rules with override information", EnableSession = true)]
        public RuleCollection GetAllOverrideRules (string tableRef, string formRef, int expressionWidth) {
            // Builds the model for one form: base rules with that form's override applied, plus
            // the fields tree and business rules.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            IRuleMetaData rules = Meta.Readonly.Get<IRuleMetaData>(tableRef, SessionContext);
            IRuleOverrideMetaData rule = Meta.Get<IRuleOverrideMetaData>(Meta.Readonly, tableRef, formRef, SessionContext);
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);
            // This collection's LastModified is not set here, unlike GetAllRules.
            RuleCollection retVal = RuleDesignerHelper.ParseAllOverrideRules (rules, rule, formRef, table, expressionWidth, SessionContext);
            retVal.FieldsTree = DesignerController.GetFieldsTreeData(tableRef, string.Empty, SessionContext);
            retVal.BusinessRules = BusinessRule.GetUserBusinessRules(SessionContext, tableRef);
            return retVal;
        }

        /// <summary>
        /// Return information about specific init rule
        /// </summary>
        /// <param name="tableRef">ID of the table with the rule</param>
        /// <param name="fieldName">Name of the in/updated field in the Init Rule</param>
        /// <returns>Class with text fields of the rule</returns>
        [WebMethod(Description = "Return information about specific init rule", EnableSession = true)]
        public RuleInfoData GetInitRuleInfo (string tableRef, string fieldName) {
            // Rule info is built only from the table's override records, with no base rule
            // metadata passed.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            List<IRuleOverrideMetaData> rulesOverride = RuleDesignerController.FindTableRulesOverride(tableRef, SessionContext);
            return RuleDesignerHelper.GetInitRuleInfo(fieldName, rulesOverride);
        }

        /// <summary>
        /// Return information about specific read only rule
        /// </summary>
        /// <param name="tableRef">ID of the table with the rule</param>
        /// <param name="fieldName">Name of the field in the Read-only Rule</param>
        /// <returns>Class with text fields of the rule</returns>
        [WebMethod(Description = "Return information about specific read only rule", EnableSession = true)]
        public RuleInfoData GetReadRuleInfo (string tableRef, string fieldName) {
            // Same override-only lookup as GetInitRuleInfo, for the read-only rule of the field.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            List<IRuleOverrideMetaData> rulesOverride = RuleDesignerController.FindTableRulesOverride(tableRef, SessionContext);
            return RuleDesignerHelper.GetReadRuleInfo(fieldName, rulesOverride);
        }

        /// <summary>
        /// Return information about specific required rule
        /// </summary>
        /// <param name="tableRef">ID of the table with the rule</param>
        /// <param name="fieldName">Name of the in/updated field in the Required Rule</param>
        /// <returns>Class with text fields of the rule</returns>
        [WebMethod(Description = "Return information about specific required rule", EnableSession = true)]
        public RuleInfoData GetRequiredRuleInfo (string tableRef, string fieldName) {
            // Same override-only lookup, for the required rule of the field.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            List<IRuleOverrideMetaData> rulesOverride = RuleDesignerController.FindTableRulesOverride(tableRef, SessionContext);
            return RuleDesignerHelper.GetRequiredRuleInfo(fieldName, rulesOverride);
        }

        [WebMethod]
        public RuleNamesInfo GetRuleNamesByTable(string tableRef) {
            // The helper returns the rule names for the table using the session context.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            return RuleDesignerHelper.GetRuleNamesByTable(tableRef,SessionContext);
        }

        [WebMethod]
        public List<BusinessRuleDef> GetBusinessRuleList (string tableRef) {
            // Returns the user business rules, the same list GetAllRules adds to its collection.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            return BusinessRule.GetUserBusinessRules(SessionContext, tableRef);
        }

        [WebMethod]
        public BusinessRuleWizardData GetBusinessRuleWizardData (string tableRef, string ruleName) {
            // The web method runs the guards and then calls the static overload with this
            // request's session context.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            return GetBusinessRuleWizardData(SessionContext, tableRef, ruleName);
        }

        /// <summary>
        /// Static so it can be called without a service instance as long as a session context is
        /// given; it gathers everything the business rule wizard needs for one table.
        /// </summary>
        public static BusinessRuleWizardData GetBusinessRuleWizardData (ISessionContext context,
            string tableRef, string ruleName) {
            ITableMetaData table = Meta.Readonly.Get<ITableMetaData>(tableRef, context);

            BusinessRuleWizardData retVal = new BusinessRuleWizardData {
                FieldNames = new List<string>(table.Fields.Keys),
                FieldsWithValidationLists = SearchController.GetFieldsWithValidationLists(tableRef, context),
                RelationshipComboData = SaaS.WebUI.Action.ActionController.GetChildObjects(tableRef, context),
                Actions = SaaS.WebUI.QuickActions.QuickActionsController.GetBusinessRuleQuickActionsList(tableRef, context)
            };

            // Both lists are sorted in place after the object is built, so the wizard receives
            // them in alphabetical order.
            retVal.FieldNames.Sort();
            retVal.FieldsWithValidationLists.Sort();

            // Only null starts a new rule; any other value, including an empty string, is looked
            // up as an existing rule name.
            if (ruleName == null) {
                retVal.RuleDef = new BusinessRuleDef {
                    TableRef = tableRef
                };
                retVal.Creating = true;
            }
            else {
                // The connection is opened only for the lookup and disposed when the using block
                // ends.
                using (DataLayer.Connection conn = new DataLayer.Connection(context)) {
                    // The stored rule is found by table and name in the named business rule store,
                    // then converted into the designer's own definition type.
                    retVal.RuleDef = DesignerBusinessRuleDef.CreateFromBusinessRuleDef(
                        BusinessRule.FindBusinessRule(conn, context, tableRef, ruleName,
                            "Bradalin_def_businessrules"), context);
                    retVal.Creating = false;
                }
            }

            retVal.ExpressionFieldsTree = DesignerController.GetFieldsTreeData(tableRef, string.Empty, context);
            return retVal;
        }

        [WebMethod]
        public UpdateDefResponse InsertBusinessRule (string sDef) {
            // Creates a business rule from a JSON definition after applying two defaults and
            // checking Create permission on the definition itself.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            BusinessRuleDef businessRuleDef = JsonObject.JsonToObject<BusinessRuleDef>(sDef);

            // When the "EnableActionService" constant exists and its value lowercased is "true",
            // the rule's action definition is marked to be saved.
            GlobalConstant globalConstant = GlobalConstants.getGlobalConstantByName("EnableActionService", this.SessionContext, false);

            if (globalConstant != null && globalConstant.Value.ToLower() == "true") {
                businessRuleDef.ActionDefinition.ShouldSave = true;
            }

            // A definition sent without permissions gets Permissions.R.
            if (businessRuleDef.Permissions == null) {
                businessRuleDef.Permissions = MetaDataDefinition.Revisions.R1.Permissions.R;
            }

            // Permissions are checked on the deserialized definition, under the table named in it,
            // before it is inserted.
            MetaDataPermissionsController.ValidateMetaPermissions<BusinessRuleDef>(businessRuleDef, null,
                businessRuleDef.TableRef, Op.Create, SessionContext);
            BusinessRule.InsertUserBusinessRule(SessionContext, businessRuleDef);
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, businessRuleDef.TableRef);

            // Only the table timestamp is set in the response.
            return new UpdateDefResponse {
                tablelastmodifieddate = table.LastModified
            };
        }

        [WebMethod]
        public UpdateDefResponse UpdateBusinessRule (string sDef) {
            // Updates a business rule from JSON; unlike InsertBusinessRule, no defaults are
            // applied before the permission check.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            BusinessRuleDef businessRuleDef = JsonObject.JsonToObject<BusinessRuleDef>(sDef);

            MetaDataPermissionsController.ValidateMetaPermissions<BusinessRuleDef>(businessRuleDef, null,
                businessRuleDef.TableRef, Op.Update, SessionContext);
            BusinessRule.UpdateUserBusinessRule(SessionContext, businessRuleDef);
            // The state refresh uses the TableRef from the submitted definition.
            TableMetaData table = BusinessRule.UpdateBusinessObjectState(SessionContext, businessRuleDef.TableRef);

            return new UpdateDefResponse {
                tablelastmodifieddate = table.LastModified
            };
        }

        [WebMethod (Description = "Validates the xml blocks for business rules", EnableSession = true)]
        public String ValidateBusinessRuleXml (String xmlBlock, SaaS.ComponentConfigDefinition.BlockType type) {
            // Validation returns the response as a JSON string built by JsonObject, not as a typed
            // object; only the session and admin guards run.
            SessionAssert(500);
            AdminRightsAssert();
            BusinessRuleXmlValidationResponse response = BusinessRuleXmlValidator.ValidateBusinessRuleXml(xmlBlock, type, SessionContext);
            return JsonObject.ObjectToJson(response);
        }

        [WebMethod]
        public DateTime DeleteBusinessRule (string tableRef, string name) {
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            // Permissions are checked on the rule found by name alone, while the delete itself
            // uses both tableRef and name.
            MetaDataPermissionsController.ValidateMetaPermissions<BusinessRuleDef>(
                BusinessRule.GetBusinessRule(SessionContext, name), null, tableRef, Op.Delete, SessionContext);
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            // The transaction id is set after the permission check and before the delete.
            BusinessRule.DeleteBusinessRule(SessionContext, tableRef, name);
            return BusinessRule.UpdateBusinessObjectState(SessionContext, tableRef).LastModified;
        }

        [WebMethod (Description = "Save a rappid UI diagram for a specific business rule")]
        public BusinessRuleDef SaveBusinessRuleDiagram (string diagramDef, string businessRuleName) {
            // Saves a serialized diagram for the named business rule through a service bound to
            // this call's connection.
            SessionAssert(StatusCodes.Status500InternalServerError);
            AdminRightsAssert();
            MetaDataChangeAssert();
            // The connection is disposed when the using block ends, after the service has returned
            // the saved definition.
            using (DataLayer.Connection conn = new DataLayer.Connection(SessionContext)) {
                BusinessRuleDiagramService brdService = new BusinessRuleDiagramService(SessionContext, conn);
                return brdService.SaveBusinessRuleDiagram(diagramDef, businessRuleName);
            }
        }

        [WebMethod (Description = "Retrieve serialized rappid UI diagram for a specific business rule")]
        public String GetBusinessRuleDiagram (string businessRuleName) {
            // Reads the stored serialized diagram for the named rule through a connection that is
            // disposed when the call ends.
            SessionAssert(StatusCodes.Status500InternalServerError);
            using (DataLayer.Connection conn = new DataLayer.Connection(SessionContext)) {
                BusinessRuleDiagramService brdService = new BusinessRuleDiagramService(SessionContext, conn);
                return brdService.GetBusinessRuleDiagram(businessRuleName);
            }
        }
        #endregion

        /// <summary>
        /// Each member has an explicit value, so the numbers stay the same if the members are
        /// reordered.
        /// </summary>
        private enum ClientSideRuleCategory {
            EditRule = 0,
            RequiredRule = 1,
            ReadOnlyRule = 2
        }

        /// <summary>
        /// Signature for the change step passed to UpdateOverrideFields: it receives the parsed
        /// expression, null when no expression text was sent, and the loaded or newly created
        /// override record, which it changes before the record is saved.
        /// </summary>
        public delegate void UpdateOverrideDictionary(ExpressionMetaData expression, RuleOverrideMetaData allRulesOverride);
    }
}
