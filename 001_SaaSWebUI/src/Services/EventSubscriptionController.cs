/*
 * Manages event subscriptions stored as notification business rules. Subscription parameters are
 * checked against table metadata, turned into a BusinessRuleDef that carries trigger conditions
 * and a NotificationActionMetaData, and written to the database under the subscription id.
 * CreateAndInsertBusinessRule replaces any rule already stored under that id inside one
 * transaction. UnSubscribe deletes the rule and Refresh renews its expiration; both report their
 * outcome through SubscriptionResponse result codes instead of throwing, and they tell SQL
 * timeouts apart from other failures. The expiration period is read from app settings on every
 * access and falls back to 3600.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Data.SqlClient;
using DataLayer;
using ServiceManager.Logging;
using MetaDataDefinition.Revisions.R1;
using ReadOnly = MetaDataDefinition.Revisions.R1.ReadOnly;
using ComponentConfigDefinition = SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Services
{
    public partial class EventSubscriptionController
    {
        /// <summary>
        /// Delimiter for the comma-separated field lists in filter and fields; GetFieldsArray
        /// splits on it and nothing else, so semicolons or spaces alone do not separate names.
        /// </summary>
        private const char SEPARATOR = ',';

        /// <summary>
        /// These names pass validation even when absent from tableMeta.Fields, but only when the
        /// table's ObjectType is Opsdb; for any other object type they are rejected like any
        /// unknown field.
        /// </summary>
        private static readonly string[] SystemFields = new[] { "CreatedDateTime", "LastModDateTime", "CreatedBy", "LastModBy" };  // 136288 : Subscription is supported for modifications of these fields

        /// <summary>
        /// Shared zero-length default for the trigger field list in CreateBusinessRule, so a rule
        /// without a filter still gets an empty, non-null Filter list on its action.
        /// </summary>
        private static readonly string[] EmptyStringArr = new string[] { };

        /// <summary>
        /// Read again on every access, so a config change takes effect without a restart, and each
        /// read with a bad value logs its own warning.
        /// </summary>
        protected static int SubscriptionExpirationPeriod
        {
            get
            {
                int subscriptionExpirationPeriod = 3600;
                string valueFromConfig = ConfigurationManager.AppSettings["SubscriptionExpirePeriod"];
                // TryParse sets the out value to 0 on failure, so the default must be assigned
                // again inside the branch. A missing key or a value such as "abc" lands here; a
                // parsable value such as "0" or "-5" is returned unchanged.
                if (!int.TryParse(valueFromConfig, out subscriptionExpirationPeriod))
                {
                    subscriptionExpirationPeriod = 3600;       // default value from specification
                    // Log Warning
                    LogAccess logAccess = new LogAccess();
                    logAccess.LogWarn(typeof(EventSubscriptionController).Name, SubSystemID.Subscription, new LoggingContext("SystemLog"), "SubscriptionExpirePeriod has invalid value - " + valueFromConfig + ". Should be valid numeric.");
                }
                return subscriptionExpirationPeriod;
            }
        }

        /// <summary>
        /// Resolve fields based on tableMeta and ContextProfileId (in Connection)
        /// </summary>
        /// <param name="context"></param>
        /// <param name="tableMeta"></param>
        /// <param name="relationshipName"></param>
        /// <param name="relationshipTag"></param>
        /// <param name="otherTableRef"></param>
        /// <param name="outerConnection"></param>
        private static void GetRelationshipInformation(ISessionContext context,
                                                       ReadOnly.ITableMetaData tableMeta,
                                                       string relationshipName,
                                                       out string relationshipTag,
                                                       out string otherTableRef,
                                                       IConnection outerConnection = null)
        {
            // Both checks throw before the out parameters are assigned, so on these paths the
            // caller gets an exception and no values.
            if (tableMeta == null)
            {
                throw new ArgumentNullException("tableMeta", S._S("Table metadata is required to get relationship information."));
            }
            if (string.IsNullOrEmpty(relationshipName))
            {
                throw new ArgumentOutOfRangeException("relationshipName", S._S("Relationship name is required to get relationship information."));
            }
            // Both outputs stay null when the relationship is not found, so callers must check
            // them rather than rely on an exception.
            relationshipTag = null;
            otherTableRef = null;
            string otherTableDesingerName;
            var relationship = tableMeta.FindRelationshipByDesignerName(context, relationshipName, out otherTableDesingerName, outerConnection);
            if (relationship == null)
            {
                return;
            }
            // The table ref and the relationship tag are both parsed from the same key that
            // FindRelationshipByDesignerName returns through its out parameter, not from
            // relationshipName itself.
            otherTableRef = otherTableDesingerName.TableRefFromRelationshipKey();
            relationshipTag = otherTableDesingerName.RelationshipTagFromRelationshipKey();
        }

        /// <summary>
        /// Validate existence of Fields (TableMetaData or standard fields) in BO (BusinessObject)
        /// </summary>
        /// <param name="context">Session context</param>
        /// <param name="tableMeta">Meta Data of BusinessObject</param>
        /// <param name="filter">Comma Separated Fields string</param>
        /// <param name="fields">Comma Separated Fields string</param>
        /// <param name="response"></param>
        /// <param name="relationshipName"></param>
        /// <param name="outerConnection"></param>
        private static void ValidateSubscribeParamsForTenant(ISessionContext context,
                                                             ReadOnly.ITableMetaData tableMeta,
                                                             string filter,
                                                             string fields,
                                                             ref SubscriptionResponse response,
                                                             string relationshipName,
                                                             IConnection outerConnection = null)
        {
            // Field names are checked only when a filter is given; with no filter the fields list
            // is not inspected here at all, and a relationship name becomes mandatory below.
            bool hasFilter = !string.IsNullOrEmpty(filter);
            if (hasFilter)
            {
                // check moidifed fields (=trigger condition) exists in table
                foreach (string field in GetFieldsArray(filter).Where(f => !tableMeta.Fields.ContainsKey(f)))
                {
                    // 136288 : Support triggering of subscription when standard field CreatedDateTime, CreatedBy, LastModDateTime, LastModBy changed
                    if ((tableMeta.ObjectType != ObjectType.Opsdb)
                        || !SystemFields.Contains(field))    // Trigger Condition (That IS filter) fields are resolvable in OpsDB only
                    {
                        // those are invalid
                        response.ResultCode = SubscriptionResponseCodes.RequestedFieldNotExists;
                        // Only the first unknown field is reported, and the early return skips the
                        // later checks, including the relationship lookup. Example: filter
                        // "Status, Foo" on a table without Foo yields RequestedFieldNotExists
                        // naming 'Foo', because GetFieldsArray trims the leading space.
                        response.ExtraInfo = string.Format("Field '{0}' was not found in business object '{1}'", field, tableMeta.TableRef);
                        response.ResultMsg = response.ExtraInfo;
                        return;
                    }
                }

                // check requested fields exists in table
                foreach (string field in GetFieldsArray(fields).Where(f => !tableMeta.Fields.ContainsKey(f)))
                {
                    // 136288 : Support triggering of subscription when standard field CreatedDateTime, CreatedBy, LastModDateTime, LastModBy changed
                    if ((tableMeta.ObjectType != ObjectType.Opsdb)
                        || !SystemFields.Contains(field))    // Fields (That ISN'T filter) are NOT resolvable in OpsDB only
                    {
                        // those are invalid
                        response.ResultCode = SubscriptionResponseCodes.FieldNotExists;
                        // Same acceptance rule as for the filter, but a failure here reports
                        // FieldNotExists, so the caller can tell a bad trigger field from a bad
                        // returned field.
                        response.ExtraInfo = string.Format("Requested field '{0}' was not found in business object '{1}'", field, tableMeta.TableRef);
                        response.ResultMsg = response.ExtraInfo;
                        return;
                    }
                }
            }

            // When a relationship name is given, the relationship is looked up and a missing
            // filter is not an error. When it is absent, a filter is required.
            if (!string.IsNullOrEmpty(relationshipName))
            {
                // check that relationship exists on the BO
                string otherTableDesingerName;
                var relationship = tableMeta.FindRelationshipByDesignerName(context, relationshipName, out otherTableDesingerName, outerConnection);
                if (relationship == null)
                {
                    // On success ResultCode is left untouched, so the caller sees the response's
                    // default Success unless one of these branches sets an error.
                    response.ResultCode = SubscriptionResponseCodes.RelationshipNotFound;
                    response.ExtraInfo = string.Format("Relationship '{0}' was not found in business object '{1}'", relationshipName, tableMeta.TableRef);
                    response.ResultMsg = response.ExtraInfo;
                }
            }
            else
            {
                if (!hasFilter)
                {
                    // error - no fields and filter
                    response.ResultCode = SubscriptionResponseCodes.FieldNotExists;
                    response.ExtraInfo = "Either modified/filter fields or 'relationshipName' parameters should be specified for subscription";
                    response.ResultMsg = response.ExtraInfo;
                }
            }
        }

        /// <summary>
        /// Splits on commas, drops empty entries and trims each name. Whitespace-only entries
        /// survive as empty strings: " A, ,B," yields ["A", "", "B"]. The input must be non-null,
        /// or Split throws.
        /// </summary>
        private static string[] GetFieldsArray(string filter)
        {
            var fieldsArray = filter.Split(new[] { SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < fieldsArray.Length; i++)
            {
                fieldsArray[i] = fieldsArray[i].Trim();
            }
            return fieldsArray;
        }

        private static void CreateAndInsertBusinessRule(ISessionContext sessionContext, string boType, short operationType, string filter, string fields, string subscriptionId, int escServiceId, string objectId, string otherTableRef, string relationshipTag, IConnection outerConnection = null)
        {
            // Uses the caller's connection when one is given, so the work joins it. Otherwise it
            // opens a connection for the session's application, which the finally block closes. An
            // outer connection is owned by the caller and is never closed here.
            var connToUse = outerConnection ?? new Connection(sessionContext.ApplicationID());
            try
            {
                // Counts the rules removed under this subscription id in this call; the catch
                // below uses it to decide whether a constraint violation propagates.
                int deleteCount = 0;
                try
                {
                    // insert business rule for subscription
                    using (var transaction = connToUse.StartTransaction())
                    {
                        // The delete of an earlier rule with the same id and the insert of the new
                        // one run in one transaction that commits only after the insert, so
                        // subscribing again with an id replaces its rule instead of adding a
                        // second one.
                        if (SaaS.BusinessRules.BusinessRule.ExistsBusinessRuleBySubscriptionId(connToUse, subscriptionId))
                        {
                            deleteCount = SaaS.BusinessRules.BusinessRule.DeleteBusinessRuleBySubscriptionId(connToUse, subscriptionId, sessionContext);
                        }

                        ComponentConfigDefinition.BusinessRuleDef rule = CreateBusinessRule(boType, subscriptionId, operationType, filter, fields, escServiceId, objectId, otherTableRef, relationshipTag);
                        SaaS.BusinessRules.BusinessRule.InsertSubscriptionBusinessRule(connToUse, rule, subscriptionId, SubscriptionExpirationPeriod, sessionContext);
                        transaction.Commit();
                    }
                }
                catch (ConstraintViolationException)
                {
                    // The exception is rethrown only when an earlier rule was deleted in this
                    // call. With deleteCount 0 it is caught and the method returns normally,
                    // leaving the caller no signal that nothing was inserted.
                    if (deleteCount > 0)
                    {
                        throw;
                    }
                }
            }
            finally
            {
                if (outerConnection == null)
                {
                    connToUse.Close();
                }
            }
        }

        #region Create BR
        /// <summary>
        /// Builds a notification rule named by the subscription id without touching the database.
        /// Each filter field becomes an And trigger condition, and the action carries the requested
        /// fields, the same filter list, the raw operationType and the caller's service id.
        /// Example: filter "Status,Priority" gives two conditions and Filter ["Status","Priority"];
        /// an empty filter gives no conditions and an empty Filter list.
        /// </summary>
        public static ComponentConfigDefinition.BusinessRuleDef CreateBusinessRule(string boType, string subscriptionId, short operationType, string filter, string fields, int escServiceId, string objectId, string otherTableRef, string relationshipTag)
        {
            // create definition of BR
            ComponentConfigDefinition.BusinessRuleDef rule = new ComponentConfigDefinition.BusinessRuleDef()
            {
                RelationshipTag = relationshipTag,
                Name = subscriptionId,
                TableRef = boType,
                TriggerEvent = ConvertFromWorkflowOperationType(operationType),
                ObjectId = objectId,
                OtherTableRef = otherTableRef
            };

            string[] fieldsArr = EmptyStringArr;

            if (!string.IsNullOrEmpty(filter))
            {
                fieldsArr = GetFieldsArray(filter);

                foreach (string fieldName in fieldsArr)
                {
                    var triggerCondition = new ComponentConfigDefinition.BusinessRuleTriggerCondition() { FieldName = fieldName, Type = ComponentConfigDefinition.BusinessRuleTriggerConditionType.And };
                    rule.TriggerConditions.Add(triggerCondition);
                }
            }

            // add NOTIFICATION action
            rule.ActionType = @"Notification";
            // The rule is created enabled, so it is active as soon as it is inserted.
            rule.Disable = false;

            // named as its rule: a save takes actions of one type, name and id for one (TriggeredAction.IsActionEqual)
            NotificationActionMetaData action = new NotificationActionMetaData()
            {
                ActionType = rule.ActionType,
                Name = subscriptionId,
                Fields = (string.IsNullOrEmpty(fields) ? new List<string>() : GetFieldsArray(fields).ToList()),
                Filter = fieldsArr.ToList(),
                OperationType = operationType,
                SubscriptionId = subscriptionId,
                ESCServiceId = escServiceId,
                TableRef = boType
            };

            // The action's Filter list is built from the same fieldsArr as the trigger conditions,
            // so the two always list the same names in the same order.
            rule.ActionDefinition = action;

            return rule;
        }

        /// <summary>
        /// Maps each known bit of the operation type to one trigger event flag and ORs the flags
        /// together; bits without a mapping, such as 64, are ignored. Example: 5 (1|4) gives
        /// AfterCommitCreatedRecord | AfterCommitUpdatedRecord, and 1536 (512|1024) gives both
        /// relationship events.
        /// </summary>
        private static ComponentConfigDefinition.BusinessRuleDef.Event ConvertFromWorkflowOperationType(short workflowOperationType)
        {
            // Starts from the enum's zero value, so an operation type with none of the mapped
            // bits, including 0, yields a rule with no trigger events.
            ComponentConfigDefinition.BusinessRuleDef.Event result = 0;

            if ((workflowOperationType & 4) > 0)
            {
                result |= ComponentConfigDefinition.BusinessRuleDef.Event.AfterCommitUpdatedRecord;
            }

            if ((workflowOperationType & 8) > 0)
            {
                result |= ComponentConfigDefinition.BusinessRuleDef.Event.AfterUpdatedRecordInQueue;
            }

            if ((32 & workflowOperationType) > 0)
            {
                result |= ComponentConfigDefinition.BusinessRuleDef.Event.AfterUpdatedRecordInQueueAsync;
            }

            if ((1 & workflowOperationType) > 0)
            {
                result |= ComponentConfigDefinition.BusinessRuleDef.Event.AfterCommitCreatedRecord;
            }

            if ((16 & workflowOperationType) > 0)
            {
                result |= ComponentConfigDefinition.BusinessRuleDef.Event.AfterCreatedRecordInQueue;
            }

            if ((2 & workflowOperationType) > 0)
            {
                result |= ComponentConfigDefinition.BusinessRuleDef.Event.AfterCommitDeletedRecord;
            }

            if ((512 & workflowOperationType) > 0)
            {
                result |= ComponentConfigDefinition.BusinessRuleDef.Event.AfterCreateRecordRelationship;
            }

            if ((1024 & workflowOperationType) > 0)
            {
                result |= ComponentConfigDefinition.BusinessRuleDef.Event.AfterRemoveRecordRelationship;
            }
            return result;

        }
        #endregion

        /// <summary>
        /// The existence check runs before any transaction is opened, so an unknown id returns
        /// SubscriptionNotFound without a write. A successful delete returns the default Success
        /// response.
        /// </summary>
        public static SubscriptionResponse UnSubscribe(ISessionContext context, string subscriptionId)
        {
            SubscriptionResponse response = new SubscriptionResponse();

            try
            {
                using (var connection = new Connection(context))
                {
                    // check that there is such subscription
                    if (SaaS.BusinessRules.BusinessRule.ExistsBusinessRuleBySubscriptionId(connection, subscriptionId))
                    {
                        using (var transaction = connection.StartTransaction())
                        {
                            SaaS.BusinessRules.BusinessRule.DeleteBusinessRuleBySubscriptionId(connection, subscriptionId, context);
                            transaction.Commit();
                        }
                    }
                    else
                    {
                        response.ResultCode = SubscriptionResponseCodes.SubscriptionNotFound;
                        response.ExtraInfo = string.Format("Subscription with Id:{0} was not found in databse {1}", subscriptionId, context.ApplicationID());
                        response.ResultMsg = response.ExtraInfo;
                        return response;
                    }
                }
            }
            catch (SqlException ex)
            {
                response.ExtraInfo = ex.Message;
                // SQL errors whose message contains "Timeout", in any case, become
                // OperationTimeout with a retry message. All other SQL errors become
                // InternalServerError with only ExtraInfo set and ResultMsg left empty.
                if (ex.Message.IndexOf(@"Timeout", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    response.ResultMsg = "Database is unavailable for now. Please try later.";
                    response.ResultCode = SubscriptionResponseCodes.OperationTimeout;
                    return response;
                }
                response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                return response;
            }
            catch (Exception ex)
            {
                // Any other exception raised inside the try is also turned into
                // InternalServerError, so this method reports failures through the response rather
                // than throwing them to the service caller.
                response.ExtraInfo = ex.Message;
                response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                return response;
            }

            return response;
        }

        /// <summary>
        /// Renews the expiration of an existing subscription rule with the configured period and
        /// echoes that period in Expires. An unknown id yields SubscriptionNotFound, and Expires
        /// then keeps its default of 1.
        /// </summary>
        public static SubscriptionResponse Refresh(ISessionContext context, string subscriptionId)
        {
            SubscriptionResponse response = new SubscriptionResponse();

            try
            {
                using (var connection = new Connection(context))
                {
                    var transaction = connection.StartTransaction();
                    // check that there is such subscription
                    if (SaaS.BusinessRules.BusinessRule.ExistsBusinessRuleBySubscriptionId(connection, subscriptionId))
                    {
                        // set expiration
                        response.Expires = SubscriptionExpirationPeriod;
                        // SubscriptionExpirationPeriod is read separately for Expires and for the
                        // stored renewal, so each use performs its own config read.
                        SaaS.BusinessRules.BusinessRule.RefreshSubscriptionBusinessRule(connection, subscriptionId, SubscriptionExpirationPeriod, context);
                    }
                    else
                    {
                        response.ResultCode = SubscriptionResponseCodes.SubscriptionNotFound;
                        response.ExtraInfo = string.Format("Subscription with Id: {0} was not found in database {1}", subscriptionId, context.ApplicationID());
                        response.ResultMsg = response.ExtraInfo;
                    }

                    // Commit runs on both branches, including the one where the subscription was
                    // not found.
                    transaction.Commit();
                }
            }
            catch (SqlException ex)
            {
                // SQL errors are sorted into OperationTimeout and InternalServerError by the same
                // message test as in UnSubscribe.
                response.ExtraInfo = ex.Message;
                if (ex.Message.IndexOf(@"Timeout", StringComparison.InvariantCultureIgnoreCase) != -1)
                {
                    response.ResultMsg = "Database is unavailable for now. Please try later.";
                    response.ResultCode = SubscriptionResponseCodes.OperationTimeout;
                    return response;
                }
                response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                return response;
            }
            catch (Exception ex)
            {
                response.ExtraInfo = ex.Message;
                response.ResultCode = SubscriptionResponseCodes.InternalServerError;
                return response;
            }

            return response;
        }

    }
}
