/*
 * Handles stored prompt metadata changes on top of DataUpdate, checking each request before it
 * reaches the base store. Delete and Update first look the record up through the repository by its
 * id. Insert and Update convert the XML definition into a request object and run it through the
 * validator. The call goes on to the matching DataUpdate method only when these checks pass;
 * otherwise a list holding one warning or error result is returned instead.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using DataLayer;
using DataLayer.StoredPrompts;
using DataLayer.StoredPrompts.Definition;
using DataLayer.StoredPrompts.Requests;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.AdminUI.StoredPrompts;

namespace SaaS.WebUI.MetadataServices.StoredPrompts
{
    public class StoredPromptMetaDataUpdator : DataUpdate
    {
        private IStoredPromptRepository _repository;
        private IStoredPromptValidator _validator;

        public StoredPromptMetaDataUpdator(IMetadataAccess dataAccess,
                                          ISessionContext sessionContext,
                                          IStoredPromptRepository repository,
                                          IStoredPromptValidator validator) :
        base(new DataAccess(sessionContext),sessionContext)
        {
            _repository = repository;
            _validator = validator;
        }

        /// <summary>
        /// The Base methods call DataUpdate's own Insert, Update and Delete, skipping the checking
        /// overrides in this class.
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
            var storedPrompt = _repository.GetStoredPromptByRecId(id);

            if (storedPrompt == null)
            {
                // A missing record on delete yields a warning rather than an error, and nothing is
                // deleted.
                return new List<TransactionalResult>
                       {
                           new TransactionalResult(TransactionalResult.TransactionalWarning,
                                                   new Exception($"Stored prompt with id:'{id}' could not be found to delete. "))
                       };
            }

            // The base store addresses the record by a path-style id; for id 42 it is
            // Frs_def_stored_prompts/42.
            return BaseDelete(metadataType, $"Frs_def_stored_prompts/{id}");
        }

        public override IEnumerable<TransactionalResult> Insert(MetadataType metadataType, XElement definition)
        {

            // Insert has no existence check, so only validation of the request built from the XML
            // decides whether it is stored.
            var createStoredPromptRequest = definition.ToCreateStoredPromptRequest();

            if (!ValidateStoredPromptRequest(createStoredPromptRequest, out List<TransactionalResult> transactionalResults))
            {
                return transactionalResults;
            }

            return BaseInsert(metadataType, definition);

        }

        public override IEnumerable<TransactionalResult> Update(MetadataType metadataType, XElement definition)
        {

            // The id comes from the definition. If the repository finds no record, the update
            // stops with an error result, unlike the warning Delete gives.
            var storedPrompt = _repository.GetStoredPromptByRecId(definition?.Id());

            if (storedPrompt == null)
            {
                return new List<TransactionalResult>() { new TransactionalResult(TransactionalResult.TransactionalError, new Exception($"Could not find a stored prompt with the provided Id '{definition?.Id()}' to update.")) };
            }

            // The update request is built from both the incoming XML and the stored record.
            var updateStoredPromptRequest = definition.ToUpdateStoredPromptRequest(storedPrompt);

            if (!ValidateStoredPromptRequest(updateStoredPromptRequest, out List<TransactionalResult> transactionalResults))
            {
                return transactionalResults;
            }

            return BaseUpdate(metadataType, definition);
        }

        /// <summary>
        /// The validator reports a failure by throwing. The exception's message becomes the single
        /// error result and false is returned.
        /// </summary>
        private bool ValidateStoredPromptRequest(IStoredPromptRequest storedPromptRequest, out List<TransactionalResult> transactionalResults)
        {

            transactionalResults = new List<TransactionalResult>();

            try
            {
                _validator.ValidateRequest(storedPromptRequest);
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
