/*
 * Decides which business rules fire for the operations of an object transaction and collects them
 * as TriggeredAction entries in a caller-owned list. The public entry points fetch rules either
 * for the operation's table type or for specific record instances, and cache instance rules in the
 * caller's dictionary keyed by record id. They hand those rules to a private checker for object
 * events (insert, update, delete), field events (update field and initialize field, with trigger
 * conditions) or relationship link events. Each checker filters enabled rules by table and event,
 * then calls AddTriggeredAction, which skips duplicates and rules whose conditional expression
 * does not evaluate to true. The object-type path for the Incident# table also writes debug log
 * lines before and after its check.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Expressions;
using DataLayer.Transaction;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.ComponentConfigDefinition;
using ServiceManager.Logging;

#endregion

namespace DataLayer
{
  internal static class ObjectTransactionTriggers
  {
    /// <summary>
    /// Zero value of the Event flags enum, used as the "no event matched" sentinel in
    /// CheckObjectTriggers and IsUpdateOrInitializeFieldEvent.
    /// </summary>
    private const BusinessRuleDef.Event NullEvent = 0;
    /// <summary>
    /// Shared logger for the diagnostic debug lines written around the incident object-trigger
    /// check.
    /// </summary>
    private static readonly LogAccess _logger = new LogAccess();
    #region Public Methods
    /// <summary>
    /// Checks object-level (insert, update, delete) rules defined for the op's table type and
    /// appends matches to triggeredActions. Rules come from executeAction, which is handed the
    /// shared businessRules dictionary. For ops on the Incident# table, debug lines report which
    /// Notification rule was returned before the check and which one is in the action list after
    /// it.
    /// </summary>
    public static void CheckObjectTriggersPerType(
      ObjectTransaction transaction,
      Dictionary<string, List<BusinessRuleDef>> businessRules,
      ObjectTransaction.ObjectOp op,
      List<TriggeredAction> triggeredActions,
      IExecuteAction executeAction,
      IConnection connection)
    {
      List<BusinessRuleDef> rules = executeAction.GetObjectTypeRules(
        transaction.SessionContext,
        businessRules,
        op.Table,
        connection);


            #region Bug1171996 - Added code
            // Declared outside both logging blocks so each catch can tell whether a context
            // exists; it is only created once the table and rule tests pass, so an error before
            // that point is swallowed without a log line.
            LoggingContext lc = null;
            // Wrapped in try/catch so that a missing IncidentNumber value, a failed cast or any
            // other error in this logging does not stop the trigger check that follows.
            try
            {
                string logMsg = string.Empty;
                if (op.Table.TableRef == "Incident#" && rules != null && rules.Any())
                {
                    lc = new LoggingContext(transaction.SessionContext.ApplicationID());
                    // Only the first rule whose action type is Notification is reported; any
                    // further ones are not logged.
                    BusinessRuleDef incidentRule = rules.FirstOrDefault(x => x.ActionType == "Notification");
                    // Finds the op of a newly created record by a key containing "(new"; if there
                    // is none, incidentNumber stays null and string.Format prints it as empty
                    // text.
                    string recordId = transaction.Ops.Keys.FirstOrDefault(x => x.Contains("(new"));
                    object incidentNumber = null;
                    if (recordId != null)
                    {
                        // Any exception from this lookup ends in the catch below, which logs its
                        // message instead.
                        incidentNumber = transaction.Ops[recordId].Values["IncidentNumber"].Current;
                    }
                    if (incidentRule != null)
                    {
                        // The cast assumes a Notification rule carries a
                        // NotificationActionMetaData; an invalid cast is caught and logged like
                        // any other error.
                        string subscriptionID = ((NotificationActionMetaData)incidentRule.ActionDefinition).SubscriptionId;
                        logMsg = string.Format("Notification rule with subId {0} returned for Incident {1} ", subscriptionID, incidentNumber);
                        _logger.LogDebug("Bug1171996-Log-11", SubSystemID.DataLayer, lc, S._S(logMsg), null);
                    }
                    else
                    {                      
                        logMsg = string.Format("No Notification rule returned for Incident {0} ", incidentNumber);
                        _logger.LogDebug("Bug1171996-Log-22", SubSystemID.DataLayer, lc, S._S(logMsg), null);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only logs when the context was created, that is, after the table and rule tests
                // had already passed.
                if (lc != null)
                {
                    _logger.LogDebug("Bug1171996-Error-Ex11", SubSystemID.DataLayer, lc, "Error in Logging: " + ex.Message, null);
                }
            }
            #endregion Bug1171996 - Added code

            // The actual trigger check, run whatever happened in the logging block above.
            CheckObjectTriggers(transaction, op, rules, triggeredActions);


            #region Bug1171996 - Added code
            try
            {
                string logMsg = string.Empty;
                // triggeredActions is the caller's accumulated list, so this may also report
                // actions added before this call.
                if (op.Table.TableRef == "Incident#" && triggeredActions != null && triggeredActions.Any())
                {
                    // Reassigned here so this block's catch can log even when the first block
                    // never created a context.
                    lc = new LoggingContext(transaction.SessionContext.ApplicationID());
                    TriggeredAction incidentRule = triggeredActions.FirstOrDefault(x => x.ActionDef.ActionType == "Notification");
                    string recordId = transaction.Ops.Keys.FirstOrDefault(x => x.Contains("(new"));
                    object incidentNumber = null;
                    if (recordId != null)
                    {
                        incidentNumber = transaction.Ops[recordId].Values["IncidentNumber"].Current;
                    }
                    if (incidentRule != null)
                    {
                        // Same cast as in the first block, applied to the triggered action's
                        // ActionDef.
                        string subscriptionID = ((NotificationActionMetaData)incidentRule.ActionDef).SubscriptionId;
                        logMsg = string.Format("Notification rule with subId {0} considered for Incident {1} ", subscriptionID, incidentNumber);
                        _logger.LogDebug("Bug1171996-Log-33", SubSystemID.DataLayer, lc, S._S(logMsg), null);
                    }
                    else
                    {                       
                        logMsg = string.Format("No Notification rule considered for Incident {0} ", incidentNumber);
                        _logger.LogDebug("Bug1171996-Log-44", SubSystemID.DataLayer, lc, S._S(logMsg), null);
                    }
                }

            }
            catch (Exception ex)
            {              
                if (lc != null)
                {
                    _logger.LogDebug("Bug1171996-Error-Ex22", SubSystemID.DataLayer, lc, "Error in Logging: " + ex.Message, null);
                }
            }
            #endregion Bug1171996 - Added code
            
        }

        /// <summary>
        /// Field-level counterpart of CheckObjectTriggersPerType: type rules are fetched the same
        /// way but are checked for UpdateField and InitializeField events and their trigger
        /// conditions, with no diagnostic logging.
        /// </summary>
        public static void CheckFieldTriggersPerType(
      ObjectTransaction transaction,
      Dictionary<string, List<BusinessRuleDef>> businessRules,
      ObjectTransaction.ObjectOp op,
      List<TriggeredAction> triggeredActions,
      IExecuteAction executeAction,
      IConnection connection)
    {
      List<BusinessRuleDef> rules = executeAction.GetObjectTypeRules(
        transaction.SessionContext,
        businessRules,
        op.Table,
        connection);
      CheckFieldTriggers(transaction, op, rules, triggeredActions);
    }

    /// <summary>
    /// Checks object events against rules attached to specific records rather than to the table:
    /// rules for op.Id and op.ParentId (new-record ids skipped) are merged before
    /// CheckObjectTriggers runs.
    /// </summary>
    public static void CheckObjectTriggersPerInstance(
      ObjectTransaction transaction,
      Dictionary<string, List<BusinessRuleDef>> businessRules,
      ObjectTransaction.ObjectOp op,
      List<TriggeredAction> triggeredActions,
      IExecuteAction executeAction,
      IConnection connection)
    {
      IEnumerable<BusinessRuleDef> rules = GetObjectTriggersPerInstance(
        transaction.SessionContext,
        businessRules,
        executeAction,
        connection,
        op.Id,
        op.ParentId);
      CheckObjectTriggers(transaction, op, rules, triggeredActions);
    }

    /// <summary>
    /// Field-level check against rules attached to the op's own record. Unlike
    /// GetObjectTriggersPerInstance it looks up only op.Id and does not skip new-record ids; a null
    /// result from executeAction is cached as an empty list, so later ops for the same id skip the
    /// fetch.
    /// </summary>
    public static void CheckFieldTriggersPerInstance(
      ObjectTransaction transaction,
      Dictionary<string, List<BusinessRuleDef>> businessRules,
      ObjectTransaction.ObjectOp op,
      List<TriggeredAction> triggeredActions,
      IExecuteAction executeAction,
      IConnection connection)
    {
      List<BusinessRuleDef> rules;
      // businessRules serves as the caller's cache of instance rules keyed by record id.
      if (!businessRules.TryGetValue(op.Id, out rules))
      {
        rules = executeAction.GetObjectInstanceRules(
          transaction.SessionContext,
          op.Id,
          connection) ?? new List<BusinessRuleDef>();

        // Add only runs after TryGetValue found no entry, so it cannot hit a duplicate key.
        businessRules.Add(op.Id, rules);
      }

      CheckFieldTriggers(transaction, op, rules, triggeredActions);
    }

    /// <summary>
    /// Checks relationship rules defined for tableRef's type when a link between objectId and
    /// otherObjectId is inserted or deleted; the table metadata is resolved from tableRef and the
    /// rules are checked as type rules (isInstanceRule false).
    /// </summary>
    public static void CheckRelationshipTriggers(
      ObjectTransaction transaction,
      Dictionary<string, List<BusinessRuleDef>> businessRules,
      Transaction.LinkOp.Kind linkOpKind,
      string tableRef,
      string objectId,
      string otherTableRef,
      string otherObjectId,
      IRelationshipMetaData relationship,
      List<TriggeredAction> triggeredActions,
      List<RelationshipAction> triggeredRelationshipActions,
      IExecuteAction executeAction,
      IConnection connection)
    {
      List<BusinessRuleDef> rules = executeAction.GetObjectTypeRules(
        transaction.SessionContext,
        businessRules,
        Meta.Readonly.Get<ITableMetaData>(tableRef, transaction.SessionContext, connection),
        null);
      CheckRelationshipTriggersInternal(
        transaction,
        rules,
        false,
        linkOpKind,
        tableRef,
        objectId,
        otherTableRef,
        otherObjectId,
        relationship,
        triggeredActions,
        triggeredRelationshipActions);
    }

    /// <summary>
    /// Instance-rule counterpart of CheckRelationshipTriggers: rules attached to either linked
    /// record (objectId and otherObjectId, new ids skipped) are merged and checked with
    /// isInstanceRule true, so the same link can trigger both a type rule and an instance rule.
    /// </summary>
    public static void CheckRelationshipTriggersPerInstance(
      ObjectTransaction transaction,
      Dictionary<string, List<BusinessRuleDef>> businessInstanceRules,
      Transaction.LinkOp.Kind linkOpKind,
      string tableRef,
      string objectId,
      string otherTableRef,
      string otherObjectId,
      IRelationshipMetaData relationship,
      List<TriggeredAction> triggeredActions,
      List<RelationshipAction> triggeredRelationshipActions,
      IExecuteAction executeAction,
      IConnection connection)
    {
      IEnumerable<BusinessRuleDef> rules = GetObjectTriggersPerInstance(
        transaction.SessionContext,
        businessInstanceRules,
        executeAction,
        connection,
        objectId,
        otherObjectId);
      CheckRelationshipTriggersInternal(
        transaction,
        rules,
        true,
        linkOpKind,
        tableRef,
        objectId,
        otherTableRef,
        otherObjectId,
        relationship,
        triggeredActions,
        triggeredRelationshipActions);
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Appends one TriggeredAction for a matched rule and returns whether it did. It returns false
    /// when TriggeredAction.IsEqual finds an entry with the same action definition, object id,
    /// relationship name and other object id, or when the rule's conditional expression prints as
    /// non-empty text and does not evaluate to true. Only the relationship path sets otherObjectId,
    /// tableRef and relationshipName; only the field path sets triggerCondition.
    /// </summary>
    private static bool AddTriggeredAction(
      ICollection<TriggeredAction> triggeredActions,
      ObjectTransaction transaction,
      ObjectTransaction.ObjectOp op,
      BusinessRuleDef businessRuleDef,
      BusinessRuleDef.Event triggeredEvent,
      string otherObjectId = null,
      BusinessRuleTriggerCondition triggerCondition = null,
      string tableRef = null,
      string relationshipName = null)
    {
      // The duplicate test runs first, so a rule already queued is not evaluated again.
      if (triggeredActions.Any(a => a.IsEqual(
        businessRuleDef.ActionDefinition,
        op.Id,
        relationshipName,
        otherObjectId)))
      {
        return false;
      }

      if (businessRuleDef.ConditionalExpression != null)
      {
        // This status, with detailed validation off, is only used to print the expression; the
        // printed text decides whether there is anything to evaluate.
        ExpressionStatus.Status status = new ExpressionStatus.Status(transaction.SessionContext, tableRef, null, null, null)
        {
          doDetailedValidation = false
        };
        // An expression that prints as empty text is treated as no condition, and the action is
        // added without evaluation.
        if (!String.IsNullOrEmpty(ExpressionPrinter.ExpressionToString(businessRuleDef.ConditionalExpression, transaction.SessionContext, null, 80, status)))
        {
          //evaluate the conditional expression
          ObjectTransactionFieldResolver objectData = new ObjectTransactionFieldResolver(transaction, op.Id);
          IFieldResolver otherObjectData = null;
          // Only relationship triggers pass otherObjectId, so only they give the evaluator a
          // resolver for the other record; for object and field triggers it stays null.
          if (!string.IsNullOrEmpty(otherObjectId))
          {
            otherObjectData = new ObjectTransactionFieldResolver(transaction, otherObjectId);
          }

          if (!EvalConditionalExpressionValue(transaction.SessionContext, businessRuleDef.ConditionalExpression, objectData, otherObjectData))

          {
            return false;
          }
        }
      }

      // the runtime factory reads the action's type; a rule may carry it only on itself (the search-index rules do)
      businessRuleDef.ActionDefinition.ActionType = businessRuleDef.ActionDefinition.ActionType ?? businessRuleDef.ActionType;
      // ActionDef is the rule's own ActionDefinition instance, so the ActionType written just
      // above is also kept on the rule object that may be cached in businessRules.
      triggeredActions.Add(new TriggeredAction()
      {
        Name = businessRuleDef.Name,
        ObjectId = op.Id,
        ActionDef = businessRuleDef.ActionDefinition,
        OtherObjectId = otherObjectId,
        TriggerEvent = triggeredEvent,
        TriggerCondition = triggerCondition,
        TableRef = tableRef,
        RelationshipName = relationshipName
      });
      return true;
    }

    /// <summary>
    /// Evaluates the expression against both resolvers and accepts only a value whose text parses
    /// as boolean true; null, text such as "1" or "yes", and "False" all give false.
    /// </summary>
    private static bool EvalConditionalExpressionValue(ISessionContext sessionContext, IExpressionMetaData expressionMetaData, IFieldResolver objectData, IFieldResolver otherObjectData)
    {
      object val = ExpressionEvalContext.GetValue(expressionMetaData, objectData, otherObjectData, sessionContext);
      if (val == null)
      {
        return false;
      }
      bool condValue;
      return bool.TryParse(val.ToString(), out condValue) && condValue;
    }

    /// <summary>
    /// Matches object-event rules to one op. A rule applies if it is enabled and targets the op's
    /// exact table, or is a Notification rule on the op's root table, or the op's table is of
    /// Category type and op.Table.Is(rule.TableRef) holds. The op kind picks at most one event per
    /// rule, and escalation-workflow actions on Update are dropped when only escalation link fields
    /// changed.
    /// </summary>
    private static void CheckObjectTriggers(
      ObjectTransaction transaction,
      ObjectTransaction.ObjectOp op,
      IEnumerable<BusinessRuleDef> rules,
      List<TriggeredAction> triggeredActions)
    {
      // A null rule list is treated as nothing to check.
      if (rules == null)
      {
        return;
      }
      // A Notification rule whose TableRef equals this root ref applies even when the op's own
      // table ref differs.
      string baseTableRef = op.Table.GetRootTableRef();


      foreach (BusinessRuleDef rule in rules.Where(r => !r.Disable
        && (r.TableRef == op.Table.TableRef || (r.ActionType == "Notification" && r.TableRef == baseTableRef)
         || ((op.Table.ObjectType == ObjectType.Category && op.Table.Is(r.TableRef))))))
      {


        // Example: a rule with TriggerEvent Insert|Update on an Update op gets actualEvent Update;
        // on a Delete op it stays NullEvent and is skipped.
        BusinessRuleDef.Event actualEvent = NullEvent;
        if (IsInsert(rule.TriggerEvent) && (op.OpKind == ObjectTransaction.ObjectOp.Kind.Insert))
        {
          actualEvent = BusinessRuleDef.Event.Insert;
        }
        else if (IsUpdate(rule.TriggerEvent) && (op.OpKind == ObjectTransaction.ObjectOp.Kind.Update))
        {
          actualEvent = BusinessRuleDef.Event.Update;
        }
        else if (IsDelete(rule.TriggerEvent) && (op.OpKind == ObjectTransaction.ObjectOp.Kind.Delete))
        {
          actualEvent = BusinessRuleDef.Event.Delete;
        }

        if (actualEvent != NullEvent &&
          !IsEscalationWorkflowNotification(op, rule.ActionDefinition, actualEvent))
        {
          AddTriggeredAction(triggeredActions, transaction, op, rule, actualEvent);
        }

      }
    }

    /// <summary>
    /// Collects instance rules for each given record id, skipping ids DataModel reports as new
    /// records. Fetched lists are cached in businessRules, with null results stored as empty lists,
    /// and are concatenated in argument order.
    /// </summary>
    private static IEnumerable<BusinessRuleDef> GetObjectTriggersPerInstance(
      ISessionContext context,
      Dictionary<string, List<BusinessRuleDef>> businessRules,
      IExecuteAction executeAction,
      IConnection connection,
      params string[] recIds)
    {
      var rules = new List<BusinessRuleDef>();
      foreach (string id in recIds.Where(id => !DataModel.IsNewRecordId(id)))
      {
        List<BusinessRuleDef> instRules;
        if (!businessRules.TryGetValue(id, out instRules))
        {
          instRules = executeAction.GetObjectInstanceRules(
            context,
            id,
            connection) ?? new List<BusinessRuleDef>();

          businessRules.Add(id, instRules);
        }

        // If the same id is passed twice its rules are added twice; repeated actions are then
        // rejected by the IsEqual test in AddTriggeredAction.
        rules.AddRange(instRules);
      }

      return rules;
    }

    // an event subscription's rule (EventSubscriptionController.CreateBusinessRule) fires on the after-commit events
    private static bool IsInsert(BusinessRuleDef.Event triggerEvent)
    {
      // Bit test: the rule matches when all bits of Insert, or all bits of
      // AfterCommitCreatedRecord, are set in its TriggerEvent.
      return (triggerEvent & BusinessRuleDef.Event.Insert) == BusinessRuleDef.Event.Insert
        || (triggerEvent & BusinessRuleDef.Event.AfterCommitCreatedRecord) == BusinessRuleDef.Event.AfterCommitCreatedRecord;
    }

    /// <summary>
    /// Same bit test as IsInsert, for Update and AfterCommitUpdatedRecord.
    /// </summary>
    private static bool IsUpdate(BusinessRuleDef.Event triggerEvent)
    {
      return (triggerEvent & BusinessRuleDef.Event.Update) == BusinessRuleDef.Event.Update
        || (triggerEvent & BusinessRuleDef.Event.AfterCommitUpdatedRecord) == BusinessRuleDef.Event.AfterCommitUpdatedRecord;
    }

    /// <summary>
    /// Same bit test as IsInsert, for Delete and AfterCommitDeletedRecord.
    /// </summary>
    private static bool IsDelete(BusinessRuleDef.Event triggerEvent)
    {
      return (triggerEvent & BusinessRuleDef.Event.Delete) == BusinessRuleDef.Event.Delete
        || (triggerEvent & BusinessRuleDef.Event.AfterCommitDeletedRecord) == BusinessRuleDef.Event.AfterCommitDeletedRecord;
    }

    /// <summary>
    /// Maps an Update op to UpdateField and an Insert op to InitializeField, but only if the rule's
    /// TriggerEvent carries that flag. Other op kinds, such as Delete, leave actualEvent as
    /// NullEvent and return false.
    /// </summary>
    private static bool IsUpdateOrInitializeFieldEvent(
      BusinessRuleDef.Event triggerEvent,
      ObjectTransaction.ObjectOp.Kind opKind,
      out BusinessRuleDef.Event actualEvent)
    {
      actualEvent = NullEvent;
      if ((opKind == ObjectTransaction.ObjectOp.Kind.Update) &&
        (triggerEvent & BusinessRuleDef.Event.UpdateField) == BusinessRuleDef.Event.UpdateField)
      {
        actualEvent = BusinessRuleDef.Event.UpdateField;
      }
      if ((opKind == ObjectTransaction.ObjectOp.Kind.Insert) &&
        (triggerEvent & BusinessRuleDef.Event.InitializeField) == BusinessRuleDef.Event.InitializeField)
      {
        actualEvent = BusinessRuleDef.Event.InitializeField;
      }

      return actualEvent != NullEvent;
    }

    /// <summary>
    /// Returns true at the first trigger condition that fires and reports it through
    /// triggeredCondition. Conditions on fields the op did not modify are ignored, so a rule whose
    /// condition fields are all untouched never fires; conditions are tested in the order given.
    /// </summary>
    private static bool IsRuleTriggered(
      IEnumerable<BusinessRuleTriggerCondition> triggerConditions,
      ObjectTransaction.ObjectOp op,
      ObjectTransaction transaction,
      out BusinessRuleTriggerCondition triggeredCondition)
    {
      triggeredCondition = null;

      // Requests database values for just the condition fields the op modified, before the loop
      // compares old and new values.
      op.EnsureDbValueForFields(
        triggerConditions.Where(c => op.ModifiedFields.Contains(c.FieldName)).Select(c => c.FieldName));

      foreach (BusinessRuleTriggerCondition condition in
        triggerConditions.Where(c => op.ModifiedFields.Contains(c.FieldName)))
      {
        bool triggered = false;
        switch (condition.Type)
        {
          // Changed: any insert counts as a change; on update it fires when old and new values
          // differ. ValuesEqual is given a delegate for the session's default currency, read only
          // if needed.
          case BusinessRuleTriggerConditionType.Changed:
            if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Insert)
            {
              triggered = true;
            }
            else
            {
              object oldDBValue = transaction.GetNeutralOrLocalizedDatabaseValue(op.Id, condition.FieldName);
              object newValue = transaction.GetNeutralOrCurrentValue(op, condition.FieldName);
              triggered = !DBDataTypeConversion.ValuesEqual(oldDBValue, newValue, () => CurrencyController.DefaultCurrencyDelegate(transaction.SessionContext));
            }
            break;

          // ChangedFrom never fires on insert. Example with FromValue "Open": old "Open", new
          // "Closed" fires; old "Open", new "Open" does not; old "New" does not.
          case BusinessRuleTriggerConditionType.ChangedFrom:
            if (op.OpKind != ObjectTransaction.ObjectOp.Kind.Insert)
            {
              object oldDBValue = transaction.GetNeutralOrLocalizedDatabaseValue(op.Id, condition.FieldName);
              triggered = DBDataTypeConversion.ValuesEqual(oldDBValue, condition.FromValue, () => CurrencyController.DefaultCurrencyDelegate(transaction.SessionContext));
              if (triggered)
              {
                object newValue = transaction.GetNeutralOrCurrentValue(op, condition.FieldName);
                triggered = !DBDataTypeConversion.ValuesEqual(oldDBValue, newValue, () => CurrencyController.DefaultCurrencyDelegate(transaction.SessionContext));
              }
            }
            break;

          // ChangedTo on insert behaves like SetTo, since there is no stored old value; on update
          // the new value must equal ToValue and differ from the old one.
          case BusinessRuleTriggerConditionType.ChangedTo:
            {
              if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Insert)
              {
                goto case BusinessRuleTriggerConditionType.SetTo;
              }
              object newValue = transaction.GetNeutralOrCurrentValue(op, condition.FieldName);
              triggered = DBDataTypeConversion.ValuesEqual(newValue, condition.ToValue, () => CurrencyController.DefaultCurrencyDelegate(transaction.SessionContext));
              if (triggered)
              {
                object oldDBValue = transaction.GetNeutralOrLocalizedDatabaseValue(op.Id, condition.FieldName);
                triggered = !DBDataTypeConversion.ValuesEqual(oldDBValue, newValue, () => CurrencyController.DefaultCurrencyDelegate(transaction.SessionContext));
              }
            }
            break;

          // ChangedFromTo on insert also falls back to SetTo and ignores FromValue; on update the
          // old value must equal FromValue, the new must equal ToValue, and the two must differ.
          case BusinessRuleTriggerConditionType.ChangedFromTo:
            {
              if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Insert)
              {
                goto case BusinessRuleTriggerConditionType.SetTo;
              }
              object oldDBValue = transaction.GetNeutralOrLocalizedDatabaseValue(op.Id, condition.FieldName);
              triggered = DBDataTypeConversion.ValuesEqual(oldDBValue, condition.FromValue, () => CurrencyController.DefaultCurrencyDelegate(transaction.SessionContext));
              if (triggered)
              {
                object newValue = transaction.GetNeutralOrCurrentValue(op, condition.FieldName);
                triggered = DBDataTypeConversion.ValuesEqual(newValue, condition.ToValue, () => CurrencyController.DefaultCurrencyDelegate(transaction.SessionContext));
                if (triggered)
                {
                  triggered = !DBDataTypeConversion.ValuesEqual(oldDBValue, newValue, () => CurrencyController.DefaultCurrencyDelegate(transaction.SessionContext));
                }
              }
            }
            break;

          // SetTo compares only the new value, so on update it fires even if the field already
          // held ToValue, as long as the field is in ModifiedFields.
          case BusinessRuleTriggerConditionType.SetTo:
            {
              object newValue = transaction.GetNeutralOrCurrentValue(op, condition.FieldName);
              triggered = DBDataTypeConversion.ValuesEqual(newValue, condition.ToValue, () => CurrencyController.DefaultCurrencyDelegate(transaction.SessionContext));
            }
            break;

          // An unknown condition type throws instead of being ignored, which aborts the whole
          // trigger check.
          default:
            throw new NotSupportedException(condition.Type.ToString());
        }

        if (triggered)
        {
          triggeredCondition = condition;
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Matches field-event rules to one op: an enabled rule must carry the op's field event, target
    /// the op's table or one that op.Table.Is accepts, and have a trigger condition that fires.
    /// </summary>
    private static void CheckFieldTriggers(
      ObjectTransaction transaction,
      ObjectTransaction.ObjectOp op,
      IEnumerable<BusinessRuleDef> rules,
      List<TriggeredAction> triggeredActions)
    {
      if (rules == null)
      {
        return;
      }

      // The initial value is overwritten by IsUpdateOrInitializeFieldEvent for each rule tested,
      // and AddTriggeredAction is only reached after that test ran for the current rule.
      var actualEvent = BusinessRuleDef.Event.UpdateField | BusinessRuleDef.Event.InitializeField;
      IEnumerable<BusinessRuleDef> triggeredRules = rules.Where(r => !r.Disable
        && IsUpdateOrInitializeFieldEvent(r.TriggerEvent, op.OpKind, out actualEvent)
        && (r.TableRef == op.Table.TableRef || op.Table.Is(r.TableRef)));

      BusinessRuleTriggerCondition triggerCondition = null;
      // Both Where queries are lazy and streamed, so for each rule the out variables actualEvent
      // and triggerCondition are written by that rule's predicates just before the loop body reads
      // them; materialising either query first, for example with ToList, would leave them holding
      // the last rule's values.
      foreach (BusinessRuleDef rule in triggeredRules.Where(r => IsRuleTriggered(r.TriggerConditions, op, transaction, out triggerCondition)))
      {
        AddTriggeredAction(triggeredActions, transaction, op, rule, actualEvent, triggerCondition: triggerCondition);
      }
    }

    /// <summary>
    /// Shared relationship check for type and instance rules. It returns early when this link, in
    /// either direction and under the same relationship designer name, was already handled with the
    /// same isInstanceRule value. It then keeps enabled rules carrying the link event and the
    /// relationship's tag, and applies each one to objectId's op or, mirrored, to the other op,
    /// depending on which direction the rule's table refs fit.
    /// </summary>
    private static void CheckRelationshipTriggersInternal(
      ObjectTransaction transaction,
      IEnumerable<BusinessRuleDef> rules,
      bool isInstanceRule,
      Transaction.LinkOp.Kind linkOpKind,
      string tableRef,
      string objectId,
      string otherTableRef,
      string otherObjectId,
      IRelationshipMetaData relationship,
      List<TriggeredAction> triggeredActions,
      List<RelationshipAction> triggeredRelationshipActions)
    {
      if (rules == null)
      {
        return;
      }

      // Example: after link A–B on relationship R was handled for type rules, a call for B–A on R
      // with type rules returns here, while an instance-rule call for A–B still goes on.
      if (triggeredRelationshipActions.Any(d =>
      {
        if (relationship.DesignerName == d.RelationshipName)
        {
          if (((objectId == d.ObjectId) && (otherObjectId == d.OtherObjectId)) ||
            ((objectId == d.OtherObjectId) && (otherObjectId == d.ObjectId)))
          {
            return isInstanceRule == d.IsInstanceRule;
          }
        }
        return false;
      }))
      {
        return;
      }

      // Only an insert maps to RelationshipInsert; any other link kind is treated as a delete.
      var actualEvent = linkOpKind == Transaction.LinkOp.Kind.Insert
        ? BusinessRuleDef.Event.RelationshipInsert
        : BusinessRuleDef.Event.RelationshipDelete;
      List<BusinessRuleDef> triggeredRules = rules.Where(r => !r.Disable && (((r.TriggerEvent & actualEvent) ==  actualEvent)) && r.RelationshipTag == relationship.Tag).ToList();

      if (!triggeredRules.Any())
      {
        return;
      }

      // Resolved only after a rule matched, so links with no candidate rules skip the metadata
      // lookups.
      ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, transaction.SessionContext, null);
      ITableMetaData otherTableMeta = Meta.Readonly.Get<ITableMetaData>(otherTableRef, transaction.SessionContext, null);

      // objectId's op is read with the indexer, while the other side uses TryGetValue and may be
      // null, in which case only the first branch below can match.
      ObjectTransaction.ObjectOp op = transaction.Ops[objectId];
      ObjectTransaction.ObjectOp otherOp;
      transaction.Ops.TryGetValue(otherObjectId, out otherOp);

      foreach (BusinessRuleDef rule in triggeredRules)
      {

        // The first-side match takes priority: a rule that fits both directions, as on a
        // self-relationship, is applied only to objectId's op.
        if (tableMeta.Is(rule.TableRef)
          && otherTableMeta.Is(rule.OtherTableRef))
        {
          AddTriggeredAction(triggeredActions, transaction, op, rule, actualEvent, otherObjectId, tableRef: tableRef, relationshipName: relationship.DesignerName);
          // Recorded whether or not AddTriggeredAction added an action, so the pair is marked as
          // handled either way.
          triggeredRelationshipActions.Add(new RelationshipAction()
          {
            ObjectId = objectId,
            OtherObjectId = otherObjectId,
            RelationshipName = relationship.DesignerName,
            IsInstanceRule = isInstanceRule
          });
        }
        else if (otherOp != null
          && otherTableMeta.Is(rule.TableRef)
          && tableMeta.Is(rule.OtherTableRef))
        {
          // Mirrored case: the action is attached to the other op with objectId as its other
          // object, while tableRef still names objectId's table.
          AddTriggeredAction(triggeredActions, transaction, otherOp, rule, actualEvent, objectId, tableRef: tableRef, relationshipName: relationship.DesignerName);
          triggeredRelationshipActions.Add(new RelationshipAction()
          {
            ObjectId = objectId,
            OtherObjectId = otherObjectId,
            RelationshipName = relationship.DesignerName,
            IsInstanceRule = isInstanceRule
          });
        }
      }
    }

   /// <summary>
   /// True only for an Update event on an action whose ActionType parses to
   /// QuickActionType.EscalationWorkflow and whose op changed nothing beyond escalation link
   /// fields; CheckObjectTriggers then skips the rule. An action type that does not parse gives
   /// false.
   /// </summary>
   private static bool IsEscalationWorkflowNotification(ObjectTransaction.ObjectOp op, IQuickActionMetaData actionData, BusinessRuleDef.Event triggeredEvent)
    {
        //Check if the notification actually needs to fire only if it is EscalationWorkflow notification for Update event
        QuickActionType actionType;
        if (Enum.TryParse(actionData.ActionType, out actionType) && 
            actionType == QuickActionType.EscalationWorkflow && 
            triggeredEvent == BusinessRuleDef.Event.Update && 
            IsEscalationLinkUpdate(op.Table, op.Rules, op.PreservedModifiedFields))
        {
            return true;
        }
        return false;
    }

    private static bool IsEscalationLinkUpdate(ITableMetaData tableMeta, IRuleMetaData rules, IEnumerable<string> updateFields)
    {
        // Compared case-insensitively with each field's link target table; a table with no such
        // link field gives false, since Any over an empty set is false.
        var escalationTableRef = "Bradalin_data_escalation_watch#";
        return tableMeta.Fields.Select(kvp => kvp.Value)
            .Where(f => (f.Link != null) && string.Equals(f.Link.LinkTableRef, escalationTableRef, StringComparison.OrdinalIgnoreCase))
            .Any(escLink => IsLinkOrRelatedFieldUpdate(escLink, rules, updateFields));
    }
    
    /// <summary>
    /// True when every preserved modified field other than the link's id and category fields is
    /// filled by the link's AutoFill rules. Example: updates {LinkId, AutoA}, with AutoFill for
    /// this link filling AutoA, give true; adding Status gives false. If only link fields (or none)
    /// changed, All over an empty set gives true.
    /// </summary>
    private static bool IsLinkOrRelatedFieldUpdate(IFieldMetaData escLink, IRuleMetaData rules, IEnumerable<string> updateFields)
    {
        var linkFields = new[] { escLink.Link.LinkIdFieldRef, escLink.Link.LinkCategoryFieldRef };
        var linkAutoFilledFields = new List<string>();
        if (rules != null && rules.AutoFill != null)
        {
            // AutoFill entries keyed by the link's field name, compared case-insensitively,
            // contribute their inner keys as filled fields.
            foreach (var autofillrule in rules.AutoFill.Where(a => string.Equals(a.Key, escLink.FieldName, StringComparison.OrdinalIgnoreCase)))
            {
                //If Autofill is defined for the link, we need to make sure the link was not due to the autofill only.
                linkAutoFilledFields.AddRange(autofillrule.Value.Keys);
            }
        }
        //Check if Updated fields are link id, category or Autofilled fields
        return updateFields.Where(f => !(linkFields.Contains(f, StringComparer.OrdinalIgnoreCase))).All(f => linkAutoFilledFields.Contains(f, StringComparer.OrdinalIgnoreCase));
    }
    #endregion
  }
}
