using DataStructures;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using System.Security.Permissions;
using SaaS.ComponentConfigDefinition;
using HEAT.Cache;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.DataLayer.Contract;
using ServiceManager.Service.DataLayer.Contract;
using ServiceManager.Logging;
using ServiceManager.DataLayer;
using System.Runtime.CompilerServices;
using Fusion.Common;
using DataLayer.Extensions;
using DataLayer.Extensions.SecurityExtensions;

namespace DataLayer
{
  public partial class ObjectTransaction : IObjectTransaction, IDisposable
  {
    private static void DeleteLinkRecord(IConnection connection, string id, string parentId, ITableMetaData table,
                                         ITableMetaData parentTable, IRelationshipMetaData rel)
    {
      // Try deleting the link relationship in one direction first, and if it doesn't exist, then try the other; the parent is
      // the link's source where the relationship's direction is Normal, as InsertLinkTable writes it
      if (!DeleteLinkRecordImpl(connection, id, parentId, rel.Direction == RelationshipDirection.Normal,
            rel.LinkTableName, rel.DesignerName, null, rel.LinkTableFieldMapping, table, parentTable))
      {
        if (string.Equals(table.TableRef, parentTable.TableRef, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(GetTableReference(table.TableRef), GetTableReference(parentTable.TableRef), StringComparison.OrdinalIgnoreCase))
        {
          DeleteLinkRecordImpl(connection, parentId, id, rel.Direction == RelationshipDirection.Normal, rel.LinkTableName,
                rel.DesignerName, null, rel.LinkTableFieldMapping, table, parentTable);
        }
      }
    }


    private static string GetTableReference(string tableRef)
    {
      try
      {
        return tableRef.Split('#')[0];
      }
      catch (Exception)
      {
        return tableRef;
      }
    }

    private static bool DeleteLinkRecordImpl(IConnection connection, string id, string parentId, bool bParentIsMaster,
                                             string linkTableName, string relDesignerName, string linkDataRecID,
                                             IReadOnlyDictionary<string, string> linkFieldMapping, ITableMetaData table, ITableMetaData parentTable)
    {
      using (Delete dbf = new Delete(string.IsNullOrEmpty(linkTableName) ? "FusionLink" : linkTableName))
      {
        dbf.Connection = connection;
        var sourceId = bParentIsMaster ? parentId : id;
        var targetId = bParentIsMaster ? id : parentId;

        // Custom link check for a 1 to 1 custom link
        string parentFkName, relatedFkName;
        if (parentTable != null && table != null && MetadataUtils.IsCustomLinkRelationship(parentTable, table, linkFieldMapping, out parentFkName, out relatedFkName))
        {
          dbf.AddWhere(r => r.tf[parentFkName] == (DataValue)parentId);
          dbf.AddWhere(r => r.tf[relatedFkName] == (DataValue)id);
        }
        else
        {
          dbf.AddWhere(r => r.tf["SourceID"] == (DataValue)sourceId);
          dbf.AddWhere(r => r.tf["TargetID"] == (DataValue)targetId);
        }

        if (!string.IsNullOrEmpty(linkDataRecID))
          dbf.AddWhere(r => r.tf["DataID"] == (DataValue)linkDataRecID);

        if (string.IsNullOrEmpty(linkTableName))
          dbf.AddWhere(r => r.tf["RelationshipName"] == (DataValue)relDesignerName);

        return dbf.Execute() > 0;
      }
    }

    private static void DeleteRel2OneSideLinkTable(IConnection connection, string id, IRel2MetaData rel2)
    {
      DeleteLinkRecords(connection, id, rel2.LinkTable.LinkTableName, rel2.DesignerName);
    }

    private static void DeleteLinkRecords(IConnection connection, string id, string linkTableName, string relDesignerName)
    {
      using (Delete dbf = new Delete(string.IsNullOrEmpty(linkTableName) ? "FusionLink" : linkTableName))
      {
        dbf.Connection = connection;
        dbf.AddWhere(r => r.tf["SourceID"] == (DataValue)id || r.tf["TargetID"] == (DataValue)id);

        if (string.IsNullOrEmpty(linkTableName))
          dbf.AddWhere(r => r.tf["RelationshipName"] == (DataValue)relDesignerName);

        dbf.Execute();
      }
    }

    /// <summary>
    /// Commit this transaction.
    /// </summary>
    /// <requires>
    /// This service object on which this method is called must have lock on each of all the enlisted objects.
    /// </requires>
    /// <ensures>
    /// All in memory changes to all the enlisted objects have been persisted 
    /// into the database in one database transaction, with all the database integrity
    /// validations, updates to tracking fields, events spawning, etc.
    /// </ensures>
    public void Commit()
    {
      try
      {
        var primaryObjectOp = _primaryObjectType == null ?
            Ops.Values.FirstOrDefault() :
            Ops.Values.FirstOrDefault(o => o.Table.TableRef == _primaryObjectType) ??
            Ops.Values.FirstOrDefault();

        try
        {
          State = TransactionState.AfterCommit;

          foreach (var op in Ops.Values)
          {
            op.State = ObjectOp.OpState.AfterCommit;
          }

          if (_transaction != null)
            _transaction.Commit();

          // If there is any op that is not Refer, then process cache notification after transaction commit
          if (Ops.Values.Where(op => op.OpKind != ObjectOp.Kind.Refer).Any())
          {
            Task.Run(() =>
            {
              this.ProcessCacheNotifications(Ops.Values, this.SessionContext);
            });
          }

          LogRuleTrace(primaryObjectOp);

          AspNetTaskScheduler.Instance.QueueBackgroundWorkItem(ct =>
          {
            return ExecutePostCommitProcessesAsync(primaryObjectOp, _commitActions, Ops.Values, SessionContext);
          });

          ExecuteAfterCommitActions(_commitActions, primaryObjectOp, SessionContext);
        }
        catch (Exception ex)
        {
          LogRuleTrace(primaryObjectOp, null, ex.Message);

          if (ex is SaaS.Exceptions.ExceptionBase) throw;

          throw new ObjectTransactionCommitException(S._E(
            "Object transaction {0} aborted with database commit errors: {1}.", null, primaryObjectOp, ex.Message), ex);
        }
      }
      finally
      {
        if (_transaction != null)
        {
          _transaction.Dispose();
          _transaction = null;
        }
      }
    }

    private async Task ExecutePostCommitProcessesAsync(ObjectOp primaryObjectOp, IEnumerable<QuickActionCall> commitActions, IEnumerable<ObjectOp> ops, ISessionContext sessionContext)
    {

    }

    private async Task SendObjectSyncEventsAsync(IUnoLandscape unoLandscape, IEnumerable<ObjectOp> ops, ISessionContext sessionContext)
    {
 
    }


    private void ProcessCacheNotifications(IEnumerable<ObjectOp> ops, ISessionContext sessionContext)
    {
      HashSet<string> validationListCacheResetTableRefs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
      List<string> userInfoCacheKeys = new List<string>();
      List<HeatCacheResetRule> tenantEmailConfigCacheResetRules = new List<HeatCacheResetRule>();

      // Inspect all ops
      foreach (var op in ops.Where(o => o.OpKind != ObjectOp.Kind.Refer))
      {
        // If table is validation list, then store for cache reset
        if (op.Table.PureValidationObject &&
            !validationListCacheResetTableRefs.Contains(op.Table.TableRef))
        {
          validationListCacheResetTableRefs.Add(op.Table.TableRef);
        }

        // If the employee object is modified, and any of the fields required for populating
        // userinfo cache is added, modified or deleted, then invalidate cache for that user
        if (!op.OpKind.Equals(ObjectOp.Kind.Delete))
        {
          if (op.Table.TableRef == IdentityStore.GetCachedEmployeeTableRef(sessionContext))
          {
            if (op.PreservedModifiedFields.Contains("LoginID") ||
                op.PreservedModifiedFields.Contains("PrimaryEmail") ||
                op.PreservedModifiedFields.Contains("OrgUnitLink_RecID") ||
                op.PreservedModifiedFields.Contains("EmployeeLocation"))
            {
              //section for fixing the change in recId during the creation of employee.
              string userInfoCacheKey = this.GetObjectOpRealId(op.Id);
              if (!userInfoCacheKey.IsValidRecId())
              {
                continue;
              }

              string filterValue = op.GetValue("LoginID", null) as string;
              string[] userInfoCacheKeys2 = new string[]
              {
                HeatCacheKeyFactory.GetUserInfoKey(sessionContext.ApplicationID(), userInfoCacheKey).ToString(),
                HeatCacheKeyFactory.GetUserInfoKey(sessionContext.ApplicationID(), filterValue).ToString()
              };

              userInfoCacheKeys.AddRange(userInfoCacheKeys2);
              continue;
            }
          }

          // If the tenent config record is modified, then invalidate its cache
          if (op.Table.TableName == "TenantEmailConfiguration")
          {
            // Add into rule
            tenantEmailConfigCacheResetRules.Add(new HeatCacheResetRule(sessionContext.ApplicationID(), HeatCacheItemType.TenantConfiguration, "TenantEmailConfiguration"));
          }
        }
      }

      // Process cache notifications, if there is anything to be processed
      if (validationListCacheResetTableRefs.Count > 0)
      {
        tenantEmailConfigCacheResetRules.AddRange(
          ValidationListDataController.GetPureValidationListResetCacheRules(sessionContext, validationListCacheResetTableRefs.ToArray())
        );
      }


      if (userInfoCacheKeys.Count > 0)
      {
        HeatCacheController.Cache.Delete(userInfoCacheKeys);
      }


      if (tenantEmailConfigCacheResetRules.Count > 0)
      {
        HeatCacheController.Cache.ResetCache(tenantEmailConfigCacheResetRules);
      }
    }

    private void ExecutePreCommitActions(IEnumerable<QuickActionCall> commitActions)
    {
      foreach (var action in commitActions.Where(a => a.ExecutionStep == QuickActionExecutionStep.BeforeCommit).ToList())
      {
        this.ExecuteQuickActionInternal(action, null, null);
      }
    }

    private void ExecuteAfterCommitActions(IEnumerable<QuickActionCall> commitActions, ObjectOp primaryObjectOp, ISessionContext sessionContext)
    {
      Exception firstException = null;
      int i = 1;
      foreach (var action in commitActions.Where(a => a.ExecutionStep == QuickActionExecutionStep.AfterCommit))
      {
        try
        {
          if (_ruleTrace != null && primaryObjectOp != null && _ruleTrace.IsTenantRuleTraceEnabled())
            action.Action.SetParentTransactionForLog(string.Format("{0} {1} after-save action {2}: ", primaryObjectOp.OpKind, primaryObjectOp, i++));

          action.Action.AfterCommitExecute(this);
        }
        catch (Exception ex)
        {
          // We're hiding the exception here because the transaction is likely to involves
          // multiple actions but some of them may not have been executed if a previous one
          // failed therefore it's counter-productive to keep throwing the same exception.
          // Keep a reference to the first exception, log the rest as well but don't throw until
          // we've executed all the after commit actions. We'll throw the first exception at the end.
          // (see DPD20029)
          if (firstException == null)
            firstException = ex;

          // We shall not log prompt exception to avoid unwanted log but still throw up the UI.
          if (ex is PromptException)
          {
            continue;
          }
          else if (!(ex is SaaS.Exceptions.ExceptionBase && (ex as SaaS.Exceptions.ExceptionBase).IsLogged))
            _logger.LogError("DAT-LYR-000974", SubSystemID.AAP, _loggingContext,
              ex, null, null);

          LogRuleTrace(primaryObjectOp, null, ex.Message);
        }
      }

      if (firstException != null)
        throw firstException;
    }

    internal void LogRuleTrace(ObjectOp op = null, string message = null, string errorMessage = null)
    {
      if (!RuleTracer.IsTenantRuleTraceEnabled()) return;

      var primaryObjectOp = op ?? (_primaryObjectType == null ?
                                      Ops.Values.FirstOrDefault() :
                                      Ops.Values.FirstOrDefault(o => o.Table.TableRef == _primaryObjectType) ??
                                      Ops.Values.FirstOrDefault());

      if (primaryObjectOp == null) return;

      var traceItems = RuleTracer.GetItems();
      if (!string.IsNullOrEmpty(errorMessage))
        traceItems.Insert(0, string.Format("{0:s}: Aborted with errors: {1}{2} {3}: {4}<br>", DateTime.UtcNow,
          RuleTracer.ParentTransaction ?? string.Empty, primaryObjectOp.OpKind, primaryObjectOp, errorMessage));
      else if (!string.IsNullOrEmpty(message))
        traceItems.Insert(0, string.Format("{0:s}: {1} {2}: {3}<br>", DateTime.UtcNow,
          primaryObjectOp.OpKind, primaryObjectOp, message));
      else if (traceItems.Any())
        traceItems.Insert(0, string.Format("{0:s}: {1}{2} {3}<br>", DateTime.UtcNow,
          RuleTracer.ParentTransaction ?? string.Empty, primaryObjectOp.OpKind, primaryObjectOp));

      _logger.LogRuleTrace(_loggingContext, primaryObjectOp.Table.TableRef, traceItems);
    }

    /// <summary>
    /// Execute a quick action type in the transaction.
    /// </summary>
    /// <param name="gridCtx">Whether we are in grid context or not</param>
    /// <param name="recId">Record id of the object in focus</param>
    /// <param name="action">Definition metadata of the action</param>
    public void ExecuteQuickAction(bool gridCtx, string recId, SystemActionDef action, SaveAndActionResponse response,
                List<object[]> postActions = null, SystemActionDef.RelatedObjectContext otherObjectContext = null,
                IExecuteAction executeAction = null, string compositeActionRecId = null)
    {
      var args = new QuickActionExecuteArgs(gridCtx, recId, response, postActions,
                otherObjectContext ?? new SystemActionDef.RelatedObjectContext(null, NullFieldResolver.Instance));

      // Create quick action call object
      var qac = new QuickActionCall(action, args);

      // Check if execution is handed over to a proxy action
      var proxy = action as IProxyAction;
      if (proxy != null)
      {
        proxy.ExecuteActionViaProxy(this, recId, response);
        return;
      }
      switch (qac.ExecutionStep)
      {
        case QuickActionExecutionStep.Regular:
          ExecuteQuickActionInternal(qac, executeAction, compositeActionRecId);
          break;
        case QuickActionExecutionStep.BeforeCommit:
          Trace(qac);
          _commitActions.Add(qac);
          break;
        case QuickActionExecutionStep.AfterCommit:
          ExecuteQuickActionInternal(qac, executeAction, compositeActionRecId);
          Trace(qac);
          _commitActions.Add(qac);
          break;
        default:
          throw new NotSupportedException(action.ExecutionStep.ToString());
      }
    }
  }
}
