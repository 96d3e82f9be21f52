/*
 * Guards stored value metadata changes before they reach DataUpdate's store. Delete and Update
 * require the record to exist in the repository, and Insert and Update turn the XML definition
 * into a request that the validator must accept. When a check fails, the method returns a one-item
 * list of results and never calls the base method. When all checks pass, the matching Base method
 * forwards the call unchanged.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using DataLayer;
using DataLayer.StoredValues;
using DataLayer.StoredValues.Definition;
using DataLayer.StoredValues.Requests;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.AdminUI.StoredValues;

namespace SaaS.WebUI.MetadataServices.StoredValues
{
    public class StoredValueMetaDataUpdator : DataUpdate
    {
        private IStoredValuesRepository _repository;
        private IStoredValuesValidator _validator;

        public StoredValueMetaDataUpdator(IMetadataAccess dataAccess,
                                          ISessionContext sessionContext,
                                          IStoredValuesRepository repository,
                                          IStoredValuesValidator validator) :
        base(new DataAccess(sessionContext),sessionContext)
        {
            _repository = repository;
            _validator = validator;
        }

        /// <summary>
        /// These wrappers reach DataUpdate's Insert, Update and Delete directly, bypassing the
        /// checks in the overrides below.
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

        public override IEnumerable<TransactionalResult> Delete(MetadataType metadataType, string id)
        {
            var storedValue = _repository.GetStoredValueByRecId(id);

            if (storedValue == null)
            {
                // Deleting a record that cannot be found gives a warning result, not an error, and
                // the base delete is not called.
                return new List<TransactionalResult>
                       {
                           new TransactionalResult(TransactionalResult.TransactionalWarning,
                                                   new Exception($"Stored value with id:'{id}' could not be found to delete. "))
                       };
            }

            // The base delete takes a path-style id; for id 7 it receives Frs_def_stored_values/7.
            return BaseDelete(metadataType, $"Frs_def_stored_values/{id}");
        }

        public override IEnumerable<TransactionalResult> Insert(MetadataType metadataType, XElement definition)
        {

            // New values are not looked up first; the request built from the XML only has to pass
            // validation.
            var createStoredValueRequest = definition.ToCreateStoredValueRequest();

            if (!ValidateStoredValueRequest(createStoredValueRequest, out List<TransactionalResult> transactionalResults))
            {
                return transactionalResults;
            }

            return BaseInsert(metadataType, definition);

        }

        public override IEnumerable<TransactionalResult> Update(MetadataType metadataType, XElement definition)
        {

            // The lookup uses the definition's id. A missing record stops the update with an error
            // result instead of the warning Delete returns.
            var storedValue = _repository.GetStoredValueByRecId(definition?.Id());

            if (storedValue == null)
            {
                return new List<TransactionalResult>() { new TransactionalResult(TransactionalResult.TransactionalError, new Exception($"Could not find a stored value with the provided Id '{definition?.Id()}' to update.")) };
            }

            // The stored record is passed in so that the update request can combine it with the
            // incoming definition.
            var updateStoredValueRequest = definition.ToUpdateStoredValueRequest(storedValue);

            if (!ValidateStoredValueRequest(updateStoredValueRequest, out List<TransactionalResult> transactionalResults))
            {
                return transactionalResults;
            }

            return BaseUpdate(metadataType, definition);
        }

        /// <summary>
        /// Any exception thrown by the validator counts as a rejection; its message is turned into
        /// one error result and false is returned.
        /// </summary>
        private bool ValidateStoredValueRequest(IStoredValueRequest storedValueRequest, out List<TransactionalResult> transactionalResults)
        {

            transactionalResults = new List<TransactionalResult>();

            try
            {
                _validator.ValidateRequest(storedValueRequest);
            }
            catch (Exception exception)
            {
                transactionalResults.Add(new TransactionalResult(TransactionalResult.TransactionalError, exception.Message));
                return false;
            }

            return true;
        }
    }
}
