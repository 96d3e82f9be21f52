/*
 * Admin-side operations on stored expressions: reads go to the metadata registry, and each write
 * follows the same path of standardize, validate, persist, then change-log. Validation failures
 * raised as InvalidDataException come back as a response with ok set to false instead of
 * propagating; for delete, InvalidOperationException is handled the same way, and other exceptions
 * propagate. For every write, the transaction id is put in the session context before the change
 * logger decides whether a log entry is needed. The XML snapshot of the row is taken before the
 * change for update and delete, and after it for insert and update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataLayer;
using DataLayer.Revisions.R1;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.ChangeLoggerHelper;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.AdminUI.StoredExpressions
{
   public class StoredExpressionsController
   {
      private readonly IMetaDataRegistry _registry;
      private readonly IMetaDataRepository _repository;
      private readonly IStoredExpressionsValidator _validator;
      private readonly ISessionContextEx _sessionContextEx;
      private readonly IConnection _connection;
      private readonly IChangeLogger _changeLogger;

      /// <summary>
      /// The session context and connection given here are passed to every registry, repository and
      /// change-logger call made by this instance.
      /// </summary>
      public StoredExpressionsController(ISessionContextEx sessionContextEx, IMetaDataRegistry registry, IMetaDataRepository repository, IStoredExpressionsValidator validator, IConnection connection, IChangeLogger changeLogger)
      {
         _sessionContextEx = sessionContextEx;
         _registry = registry;
         _repository = repository;
         _validator = validator;
         _connection = connection;
         _changeLogger = changeLogger;
      }

      public List<IStoredExpressionMetaData> GetAllStoredExpressions()
      {
         return _registry.GetAll<IStoredExpressionMetaData>(_sessionContextEx, _connection).ToList();
      }

      public IStoredExpressionMetaData GetStoredExpressionByTableRefAndName(string tableRef, string expressionName)
      {
         return _registry.Get<IStoredExpressionMetaData>(expressionName, tableRef, _sessionContextEx, _connection);
      }

      /// <summary>
      /// A null or empty tableRef selects expressions that have no TableRef. Otherwise the full
      /// list is filtered by an exact, case-sensitive match on TableRef.
      /// </summary>
      public List<IStoredExpressionMetaData> GetAllExpressionsForObject(string tableRef)
      {
         return string.IsNullOrEmpty(tableRef) 
            ? GetUnassociatedStoredExpressions() 
            : GetAllStoredExpressions().Where(e => e.TableRef == tableRef)
               .ToList();
      }

      public List<IStoredExpressionMetaData> GetUnassociatedStoredExpressions()
      {
         return GetAllStoredExpressions().Where(e => string.IsNullOrEmpty(e.TableRef))
            .ToList();
      }

      public UpdateExpressionDefResponse AddExpression(StoredExpressionMetaData storedExpression)
      {
         // Empty TableRef and Description become null before validation, so an empty TableRef is
         // treated as unassociated and uniqueness is checked among unassociated expressions.
         storedExpression.StandardizeData();

         try
         {
            _validator.ValidateForInsert(storedExpression);
         }
         catch (InvalidDataException ex)
         {
            return new UpdateExpressionDefResponse
            {
               ok = false,
               message = ex.Message
            };
         }

         _repository.Insert(storedExpression, _sessionContextEx, _connection);
         _changeLogger.SetTxIdInSessionContext(_sessionContextEx);

         if (IsChangeLogRequired("insert", storedExpression.Name, out var changeLogState))
         {
            // The snapshot is read after the insert so that NewXml reflects the stored row; an
            // insert logs no OldXml.
            changeLogState.NewXml = _changeLogger.Get(_connection, changeLogState.Bo, storedExpression.GetPrimaryKeyMap());
            _changeLogger.LogChangeLog(_sessionContextEx, _connection, changeLogState);
         }

         return new UpdateExpressionDefResponse
         {
            ok = true,
            message = "Success",
            tableLastModified = DateTime.Now,
            recId = storedExpression.Id
         };
      }

      public UpdateExpressionDefResponse DeleteExpression(string id)
      {
         StoredExpressionMetaData storedExpression = null;

         try
         {
            // An unknown id makes GetStoredExpression throw InvalidDataException, which yields an
            // ok=false response saying the expression was not found.
            storedExpression = GetStoredExpression(id);
            _validator.ValidateForDelete(storedExpression);
         }
         catch (InvalidDataException ex)
         {
            return new UpdateExpressionDefResponse
            {
               ok = false,
               message = ex.Message
            };
         }
         catch (InvalidOperationException ex)
         {
            // ValidateForDelete raises this when other metadata still references the expression.
            // The joined reference errors go into errors, while message asks the user to correct
            // them.
            return new UpdateExpressionDefResponse
            {
               ok = false,
               message = "Please correct the below error(s) before attempting to delete again.",
               errors = string.Join("\n",ex.Message),
               tableLastModified = DateTime.Now
            };
         }
         _changeLogger.SetTxIdInSessionContext(_sessionContextEx);
         ChangeLogState changeLogState = null;
         // The old snapshot must be read before Delete removes the row. changeLogState stays null
         // when no log is required, and that null gates the logging after the delete.
         if (IsChangeLogRequired("delete", storedExpression.Name, out changeLogState))
         {
            changeLogState.OldXml = _changeLogger.Get(_connection, changeLogState.Bo, storedExpression.GetPrimaryKeyMap());
         }
         _repository.Delete<StoredExpressionMetaData>(id, _sessionContextEx, _connection);

         if (changeLogState != null)
         {
            _changeLogger.LogChangeLog(_sessionContextEx, _connection, changeLogState);
         }

         return new UpdateExpressionDefResponse
         {
            ok = true,
            message = "Success",
            tableLastModified = DateTime.Now
         };
      }

      public UpdateExpressionDefResponse UpdateExpression(StoredExpressionMetaData storedExpression)
      {
         storedExpression.StandardizeData();
         try
         {
            // The stored version is loaded by Id so the validator can reject changes to Name or
            // DataType; an unknown Id is reported as an ok=false response.
            var oldStoredExpression = GetStoredExpression(storedExpression.Id);
            _validator.ValidateForUpdate(storedExpression, oldStoredExpression);
         }
         catch (InvalidDataException ex)
         {
            return new UpdateExpressionDefResponse
            {
               ok = false,
               message = ex.Message
            };
         }

         _changeLogger.SetTxIdInSessionContext(_sessionContextEx);
         ChangeLogState changeLogState = null;
         // Only the OldXml assignment depends on this check; the repository update below runs in
         // every case that passed validation.
         if (IsChangeLogRequired("update", storedExpression.Name, out changeLogState))
            changeLogState.OldXml = _changeLogger.Get(_connection, changeLogState.Bo, storedExpression.GetPrimaryKeyMap());

            _repository.Update(storedExpression, _sessionContextEx, _connection);

         if (changeLogState != null)
         {
            // NewXml is read after the update, so the log gets before and after snapshots of the
            // same primary key.
            changeLogState.NewXml = _changeLogger.Get(_connection, changeLogState.Bo, storedExpression.GetPrimaryKeyMap());
            _changeLogger.LogChangeLog(_sessionContextEx, _connection, changeLogState);
         }

         return new UpdateExpressionDefResponse
         {
            ok = true,
            message = "Success",
            tableLastModified = DateTime.Now
         };
      }

      private bool IsChangeLogRequired(string changeAction, string expressionName, out ChangeLogState changeLogState)
      {
         // When logging is needed, this returns a ChangeLogState whose Bo is then used to fetch
         // the row snapshots for this table.
         return _changeLogger.IsChangeLogRequired(_sessionContextEx, changeAction, expressionName, "Frs_def_stored_expressions#",out changeLogState);
      }

      private StoredExpressionMetaData GetStoredExpression(string id)
      {
         // A missing record throws InvalidDataException instead of returning null, so the callers'
         // existing catch blocks turn it into an ok=false response.
         var storedExpression = _registry.Get<StoredExpressionMetaData>(id, _sessionContextEx, _connection);

         if (storedExpression == null)
            throw new InvalidDataException("Stored expression not found.");

         return storedExpression;
      }
   }
}
