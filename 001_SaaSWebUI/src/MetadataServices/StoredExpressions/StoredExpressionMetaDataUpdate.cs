/*
 * Applies inserts, updates and deletes of stored-expression metadata through DataUpdate, with
 * checks before each write. Delete and Update normalize the id and look the expression up in the
 * metadata registry. Insert and Update parse the patch XML into a StoredExpressionMetaData and
 * pass it to the validator. Failures come back as TransactionalResult lists rather than
 * exceptions. A passing insert or update resets the application's SQL cache, then forwards the
 * write to the base class through the overridable Base methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using HEAT.Cache;
using HEAT.Cache.Contract;
using MetaDataDefinition.Revisions.R1;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.AdminUI.StoredExpressions;
using SaaS.WebUI.ConfigHelpers;
using DataLayer;
using DataLayer.Revisions.R1;

namespace SaaS.WebUI.MetadataServices.StoredExpressions
{
    public class StoredExpressionMetaDataUpdate : DataUpdate
    {
        private readonly ISessionContext _sessionContext;
        private readonly IMetaDataRegistry _registry;
        private readonly IStoredExpressionsValidator _validator;
        private readonly ICache _cache;

        /// <summary>
        /// Without a cache argument, the shared HeatCacheController.Cache is used; the base class
        /// gets its own DataAccess built from the same session.
        /// </summary>
        public StoredExpressionMetaDataUpdate(ISessionContext sessionContext, IMetaDataRegistry registry, IStoredExpressionsValidator validator, ICache cache = null) : base(new DataAccess(sessionContext), sessionContext)
        {
            _sessionContext = sessionContext;
            _registry = registry;
            _validator = validator;
            _cache = cache ?? HeatCacheController.Cache;
        }

        /// <summary>
        /// Each Base method reaches the base implementation through a virtual method, so a subclass
        /// can replace the write while the checks in the overrides still run.
        /// </summary>
        public virtual IEnumerable<TransactionalResult> BaseInsert(MetadataType metadataType, XElement definition)
        {
            return base.Insert(metadataType, definition);
        }

        public virtual IEnumerable<TransactionalResult> BaseUpdate(MetadataType metadataType, XElement definition)
        {
            return base.Update(metadataType, definition);
        }

        public virtual IEnumerable<TransactionalResult> BaseDelete(MetadataType metadataType, string definitionId)
        {
            return base.Delete(metadataType, definitionId);
        }

        public override IEnumerable<TransactionalResult> Commit()
        {
            return base.Commit();
        }
        
        /// <summary>
        /// An empty id, including one made only of whitespace, is an error. An id with no stored
        /// expression behind it is only a warning, and nothing is deleted.
        /// </summary>
        public override IEnumerable<TransactionalResult> Delete(MetadataType metadataType, string id)
        {
            string formattedId = FormatId(id);

            if (string.IsNullOrEmpty(formattedId))
            {
                return new List<TransactionalResult>
                {
                    new TransactionalResult(
                        TransactionalResult.TransactionalError,
                        new Exception("Could not find a stored expression to delete as the provided id is empty.")
                    )
                };
            }

            try
            {
                // Called only for its exception; the returned expression is not used.
                GetStoredExpression(formattedId);
            }
            catch(InvalidDataException)
            {
                return new List<TransactionalResult>
                {
                    new TransactionalResult(
                        TransactionalResult.TransactionalWarning,
                        new Exception($"Stored expression with id:'{formattedId}' could not be found to delete.")
                    )
                };
            }
            
            // The delete key is built from id as given, not from the formattedId used for the
            // lookup.
            return BaseDelete(metadataType, $"Frs_def_stored_expressions/{id}");
        }

        public override IEnumerable<TransactionalResult> Insert(MetadataType metadataType, XElement definition)
        {
            // A null result means the patch could not be parsed into a stored expression.
            StoredExpressionMetaData storedExpression = StoredExpressionMetaDataExtensions.ParseInsertPatchToStoredExpression(definition);

            if (storedExpression == null)
            {
                return new List<TransactionalResult>
                {
                    new TransactionalResult(
                        TransactionalResult.TransactionalError,
                        new Exception("MetadataPatch file has been altered and is no longer in a valid state to import.")
                    )
                };

            }

            if (!ValidateStoredExpressionForInsert(storedExpression, out List<TransactionalResult> validationResults))
            {
                return validationResults;
            }

            // No validation errors or warnings, we can bust the cache.
            if (!validationResults.Any())
            {
                // A passing validation leaves the list empty, so this reset runs for every insert
                // that gets this far. It runs before BaseInsert, whatever that write then returns.
                _cache.ResetCache(new[] { new HeatCacheResetRule(_sessionContext.ApplicationID(), HeatCacheItemType.Sql) });
            }

            return BaseInsert(metadataType, definition);
        }

        public override IEnumerable<TransactionalResult> Update(MetadataType metadataType, XElement definition)
        {
            // The null-conditional call lets a null definition reach the empty-id error instead of
            // throwing.
            string formattedId = FormatId(definition?.Id());

            if (string.IsNullOrEmpty(formattedId))
            {
                return new List<TransactionalResult>
                {
                    new TransactionalResult(
                        TransactionalResult.TransactionalError,
                        new Exception("Could not find a stored expression to update as the provided id is empty.")
                    )
                };
            }

            StoredExpressionMetaData oldData;

            try
            {
                oldData = GetStoredExpression(formattedId);
            }
            catch (InvalidDataException)
            {
                // Unlike Delete, a missing expression is an error here.
                return new List<TransactionalResult>
                {
                    new TransactionalResult(
                        TransactionalResult.TransactionalError,
                        new Exception($"Could not find a stored expression with the provided Id '{formattedId}' to update.")
                    )
                };
            }

            // The current stored data is passed along with the patch, and later to
            // ValidateForUpdate.
            StoredExpressionMetaData storedExpression = StoredExpressionMetaDataExtensions.ParseUpdatePatchToStoredExpression(definition, oldData);

            if (storedExpression == null)
            {
                return new List<TransactionalResult>
                {
                    new TransactionalResult(
                        TransactionalResult.TransactionalError,
                        new Exception("MetadataPatch file has been altered and is no longer in a valid state to import.")
                    )
                };

            }

            if (!ValidateStoredExpressionForUpdate(storedExpression, oldData, out List<TransactionalResult> validationResults))
            {
                return validationResults;
            }

            // No validation errors or warnings, we can bust the cache.
            if (!validationResults.Any())
            {
                // As in Insert, this runs for every update that passes validation, before
                // BaseUpdate.
                _cache.ResetCache(new[] { new HeatCacheResetRule(_sessionContext.ApplicationID(), HeatCacheItemType.Sql) });
            }

            return BaseUpdate(metadataType, definition);
        }

        /// <summary>
        /// Only InvalidDataException is turned into a result; any other exception from the
        /// validator propagates. On success the out list is empty.
        /// </summary>
        private bool ValidateStoredExpressionForInsert(StoredExpressionMetaData storedExpression, out List<TransactionalResult> transactionalResults)
        {
            transactionalResults = new List<TransactionalResult>();

            try
            {
                _validator.ValidateForInsert(storedExpression);
            }
            catch(InvalidDataException iex)
            {
                transactionalResults.Add(
                    new TransactionalResult(
                        TransactionalResult.TransactionalError,
                        iex.Message
                    )
                );

                return false;
            }

            return true;
        }

        /// <summary>
        /// Follows the same contract as ValidateStoredExpressionForInsert, with the current data
        /// also passed to the validator.
        /// </summary>
        private bool ValidateStoredExpressionForUpdate(StoredExpressionMetaData storedExpression, StoredExpressionMetaData oldData, out List<TransactionalResult> transactionalResults)
        {
            transactionalResults = new List<TransactionalResult>();

            try
            {
                _validator.ValidateForUpdate(storedExpression, oldData);
            }
            catch (InvalidDataException iex)
            {
                transactionalResults.Add(
                    new TransactionalResult(
                        TransactionalResult.TransactionalError,
                        iex.Message
                    )
                );

                return false;
            }

            return true;
        }

        /// <summary>
        /// A null from the registry becomes InvalidDataException, which Delete and Update catch to
        /// build their results.
        /// </summary>
        private StoredExpressionMetaData GetStoredExpression(string id)
        {
            return _registry.Get<StoredExpressionMetaData>(id, _sessionContext, null) ?? throw new InvalidDataException("Stored expression not found."); 
        }

        /// <summary>
        /// Removes all whitespace and turns '/' into '|', so " a/b c " gives "a|bc". Null or empty
        /// input gives an empty string.
        /// </summary>
        private string FormatId(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return string.Empty;
            }

            return string.Join("", id.Split((string[])null, System.StringSplitOptions.RemoveEmptyEntries)).Replace('/', '|');
        }
    }
}
