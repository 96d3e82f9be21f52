/*
 * Rules a stored expression must pass before the controller inserts, updates or deletes it; every
 * check signals failure by throwing. Data problems raise InvalidDataException, and a delete
 * blocked by references raises InvalidOperationException. Insert and update share the
 * required-field and format checks, then add their own. Insert enforces name uniqueness within the
 * expression's scope, while update forbids changing Name or DataType and rejects cyclic references
 * between expressions. Lookups use the registry with the injected session context; the optional
 * connection is only used for the cycle check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DataLayer;
using DataLayer.Expressions;
using DataLayer.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1;
using SaaS.Shared.Collections.Extensions;
using SaaS.WebUI.AdminUI.Controllers;

namespace SaaS.WebUI.AdminUI.StoredExpressions
{
   public class StoredExpressionsValidator : IStoredExpressionsValidator
   {
      private readonly IMetaDataRegistry _registry;
      private readonly IValidateOnSave2 _validator;
      private readonly ISessionContext _sessionContext;
      private readonly IConnection _connection;



      public StoredExpressionsValidator(IMetaDataRegistry registry, IValidateOnSave2 validator, ISessionContext sessionContext, IConnection connection = null)
      {
         _registry = registry;
         _validator = validator;
         _sessionContext = sessionContext;
         _connection = connection;
      }

      /// <summary>
      /// Only these four types are accepted. Values are compared, case-sensitively, with the enum's
      /// ToString text, so "Integer" passes and "integer" fails.
      /// </summary>
      private static readonly List<HEATExpressionType> _validDataTypes = new List<HEATExpressionType>
      {
         HEATExpressionType.Boolean,
         HEATExpressionType.DateTime,
         HEATExpressionType.Integer,
         HEATExpressionType.String
      };

      public void ValidateForInsert(StoredExpressionMetaData storedExpression)
      {
         // This runs first, so the later lookups and the name pattern never see a null or empty
         // name.
         ValidateRequiredProperties(storedExpression);

         // Names are unique per scope: among unassociated expressions, or among expressions
         // attached to the same TableRef. The same name may therefore exist on two different
         // tables, and the comparison is case-sensitive.
         if (string.IsNullOrEmpty(storedExpression.TableRef))
         {
            if (_registry.GetAll<IStoredExpressionMetaData>(_sessionContext)
                  .Where(e => string.IsNullOrEmpty(e.TableRef))
                  .Any(x => x.Name == storedExpression.Name))
            {
               throw new InvalidDataException("Unassociated Expression already exists.");
            }
         }
         else
         {
            // An associated insert must point at a table that exists in the registry.
            if (_registry.Get<TableMetaData>(storedExpression.TableRef, _sessionContext) == null)
            {
               throw new InvalidDataException("Business object not found from provided TableRef.");
            }

            if (_registry.GetAll<IStoredExpressionMetaData>(_sessionContext)
                  .Where(e => e.TableRef == storedExpression.TableRef)
                  .Any(x => x.Name == storedExpression.Name))
            {
               throw new InvalidDataException("Associated Expression already exists.");
            }
         }

         ValidateAdditionalCriteria(storedExpression);
      }

      public void ValidateForUpdate(StoredExpressionMetaData storedExpression, StoredExpressionMetaData oldStoredExpression)
      {
         ValidateRequiredProperties(storedExpression);
         ValidateAdditionalCriteria(storedExpression);
         // Name and DataType are compared after the format checks, so a badly formatted new name
         // is reported as invalid before it is reported as changed.
         ValidateImmutableProperties(storedExpression, oldStoredExpression);
         // Expression is non-null here because ValidateRequiredProperties has already run, so
         // Expression.Tree can be read.
         CheckCyclicalDependencies(storedExpression);

         if (!string.IsNullOrEmpty(storedExpression.TableRef) &&
            _registry.Get<TableMetaData>(storedExpression.TableRef, _sessionContext) == null)
         {
            throw new InvalidDataException("Business object not found from provided TableRef.");
         }
      }

      public void ValidateForDelete(StoredExpressionMetaData storedExpression)
      {
         var result = _validator.CheckForStoredExpressionReferences(storedExpression);
          
         if (!result.Ok)
         {
            // All reference errors are joined with newlines into one message, which the controller
            // places in the response's errors field.
            throw new InvalidOperationException(string.Join("\n", result.Errors));
         }
      }

      private void ValidateAdditionalCriteria(StoredExpressionMetaData storedExpression)
      {
         // The pattern allows an empty string, but both callers run ValidateRequiredProperties
         // first, and that rejects empty names.
         if (!Regex.IsMatch(storedExpression.Name, @"^[A-Za-z0-9_]*$"))
         {
            throw new InvalidDataException("Name is not valid. Name can only contain letters, numbers and/or an underscore.");
         }

         if (!_validDataTypes.Any(t => storedExpression.DataType == t.ToString()))
         {
            throw new InvalidDataException("DataType must be " + _validDataTypes.JoinAsTextualList(t => t.ToString(), ",", "or") + ".");
         }
      }
      private void ValidateRequiredProperties(StoredExpressionMetaData storedExpression)
      {
         if (string.IsNullOrEmpty(storedExpression.Name))
            throw new InvalidDataException("Name is required.");

         if (string.IsNullOrEmpty(storedExpression.DataType))
            throw new InvalidDataException("DataType is required.");

         if (storedExpression.Expression == null)
            throw new InvalidDataException("Expression is required.");

         if (string.IsNullOrEmpty(storedExpression.ExpressionPrettyText))
            throw new InvalidDataException("ExpressionPrettyText is required.");
      }

      private void ValidateImmutableProperties(StoredExpressionMetaData newData, StoredExpressionMetaData oldData)
      {
         if (newData.DataType != oldData.DataType)
            throw new InvalidDataException("DataType cannot be changed.");

         if (newData.Name != oldData.Name)
            throw new InvalidDataException("Name cannot be changed.");
      }

      private void CheckCyclicalDependencies(StoredExpressionMetaData storedExpression)
      {
         // When no connection was injected, a temporary one is opened from the session context and
         // disposed in finally. An injected connection is left open for its owner.
         var connection = _connection ?? new Connection(_sessionContext);

         try
         {
            var checker = new DataLayer.StoredExpressions.StoredExpressionCyclicValidator(_registry, _sessionContext, connection);
            checker.CheckForCyclicalDependencies(storedExpression.Id, storedExpression.Expression.Tree);

         }
         catch (DataLayer.Transaction.CyclicDependencyException e)
         {
            // Rewrapping lets the controller's InvalidDataException handler report the cycle as an
            // ok=false response, and the original exception is kept as the inner one.
            throw new InvalidDataException(e.Message, e);
         }
         finally
         {
            if (_connection == null)
               connection.Dispose();
         }

      }
   }
}
