/*
 * Reads stored prompt definitions from a repository and saves them, choosing update or insert by
 * whether the incoming model carries a record id. A save copies the model into an update or create
 * request, has the validator check it, and writes it through the repository. When the change
 * logger says a change log is needed, it also records the record's XML before and after an update,
 * or after an insert. The change-log XML is read through either the injected connection or a new
 * one built from the session context. Exceptions are caught and rethrown.
 */
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DataLayer;
using DataLayer.StoredPrompts;
using DataLayer.StoredPrompts.Definition;
using DataLayer.StoredPrompts.Requests;
using SaaS.WebUI.AdminUI.StoredPrompts;
using SaaS.WebUI.ChangeLoggerHelper;
using ServiceManager.CommonTypes.MasterDefinition;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class StoredPromptHelper : IStoredPromptHelper
    {
        private readonly IStoredPromptValidator _storedPromptValidator;
        private readonly IStoredPromptRepository _storedPromptRepository;
        private readonly ISessionContext _sessionContext;
        private readonly IConnection _connection;
        private readonly IChangeLogger _changeLogger;
        /// <summary>
        /// The connection parameter is optional; when it is null, SaveStoredPrompt opens its own
        /// connection for each save from the session context instead.
        /// </summary>
        public StoredPromptHelper(IStoredPromptValidator storedPromptValidator, IStoredPromptRepository storedPromptRepository, ISessionContextEx sessionContext, IChangeLogger changeLogger, IConnection connection = null)
        {
            _storedPromptValidator = storedPromptValidator;
            _storedPromptRepository = storedPromptRepository;
            _sessionContext = sessionContext;
            _changeLogger = changeLogger;
            _connection = connection;
            _changeLogger.SetTxIdInSessionContext(sessionContext);
        }
        public IList<StoredPrompt> GetStoredPromptsList()
        {
            try
            {
                // ToList materializes the repository's sequence, so the returned list holds the
                // prompts as they were at the time of the call.
                return _storedPromptRepository.GetAllStoredPrompts().ToList();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public StoredPrompt GetStoredPromptByRecId(string Id)
        {
            try
            {
                return _storedPromptRepository.GetStoredPromptByRecId(Id);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public string SaveStoredPrompt(StoredPromptRequestModel storedPromptRequestModel)
        {

            // The using block disposes whichever connection is chosen once the save and its change
            // logging finish, whether the save returns or throws.
            using (var connection = (_connection ?? new Connection(_sessionContext)))
            {
                try
                {

                    string recId = string.Empty;
                    // A non-empty RecId means an existing prompt is edited; a null or empty one
                    // means a new prompt is inserted.
                    if (!string.IsNullOrEmpty(storedPromptRequestModel.RecId))
                    {
                        var prompt = _storedPromptRepository.GetStoredPromptByRecId(storedPromptRequestModel.RecId);
                        // When the record exists, its stored PromptDetails replace whatever the
                        // caller sent, so an update keeps the saved details; if no record is
                        // found, the caller's value is kept and the update proceeds with it.
                        if (prompt != null)
                        {
                            storedPromptRequestModel.PromptDetails = prompt.PromptDetails;
                        }
                        var updateStoredPromptRequest = new UpdateStoredPromptRequest
                        {
                            RecId = storedPromptRequestModel.RecId,
                            PromptName = storedPromptRequestModel.PromptName,
                            PromptDetails = storedPromptRequestModel.PromptDetails,
                            PromptType = storedPromptRequestModel.PromptType,
                            Association = storedPromptRequestModel.Association,
                            IsMultiline = storedPromptRequestModel.IsMultiline,
                            IsFixedLength = storedPromptRequestModel.IsFixedLength,
                            FixedLength = storedPromptRequestModel.FixedLength,
                            IsCurrency = storedPromptRequestModel.IsCurrency,
                            DecimalPrecision = storedPromptRequestModel.DecimalPrecision,
                            DefaultValue = storedPromptRequestModel.DefaultValue,
                            DefaultValueExpression = storedPromptRequestModel.DefaultValueExpression,
                            ObjectName = storedPromptRequestModel.ObjectName,
                            FieldName = storedPromptRequestModel.FieldName,
                            RePrompt = storedPromptRequestModel.RePrompt,
                            OnlyFromList = storedPromptRequestModel.OnlyFromList,
                            ReturnDiffField = storedPromptRequestModel.ReturnDiffField,
                            PromptBoxHeight = storedPromptRequestModel.PromptBoxHeight,
                            PromptBoxWidth = storedPromptRequestModel.PromptBoxWidth,
                            Constraints = storedPromptRequestModel.Constraints

                        };
                        // Validation runs before any change-log read or database write, so an
                        // invalid request throws without touching the record.
                        _storedPromptValidator.ValidateUpdateStoredPromptRequest(updateStoredPromptRequest);
                        ChangeLogState changeLogState;
                        // The old XML must be captured before UpdateStoredPrompt runs, since
                        // afterwards only the new state can be read.
                        if (_changeLogger.IsChangeLogRequired(_sessionContext, "update", updateStoredPromptRequest.PromptName, "Frs_def_stored_prompts#", out changeLogState))
                        {
                            changeLogState.OldXml = _changeLogger.GetXml(connection, changeLogState.Bo, updateStoredPromptRequest.RecId);
                        }
                        recId = _storedPromptRepository.UpdateStoredPrompt(updateStoredPromptRequest);
                        // The null check on the out value, rather than the earlier return value,
                        // decides whether the after-image is read and the change log written.
                        if (changeLogState != null)
                        {
                            changeLogState.NewXml = _changeLogger.GetXml(connection, changeLogState.Bo, updateStoredPromptRequest.RecId);
                            _changeLogger.LogChangeLog(_sessionContext, connection, new[] { changeLogState });
                        }
                    }
                    else
                    {
                        // The create request copies RecId too, which is null or empty on this
                        // path.
                        var createStoredPromptRequest = new CreateStoredPromptRequest
                        {
                            RecId = storedPromptRequestModel.RecId,
                            PromptName = storedPromptRequestModel.PromptName,
                            PromptDetails = storedPromptRequestModel.PromptDetails,
                            PromptType = storedPromptRequestModel.PromptType,
                            Association = storedPromptRequestModel.Association,
                            IsMultiline = storedPromptRequestModel.IsMultiline,
                            IsFixedLength = storedPromptRequestModel.IsFixedLength,
                            FixedLength = storedPromptRequestModel.FixedLength,
                            IsCurrency = storedPromptRequestModel.IsCurrency,
                            DecimalPrecision = storedPromptRequestModel.DecimalPrecision,
                            DefaultValue = storedPromptRequestModel.DefaultValue,
                            DefaultValueExpression = storedPromptRequestModel.DefaultValueExpression,
                            ObjectName = storedPromptRequestModel.ObjectName,
                            FieldName = storedPromptRequestModel.FieldName,
                            RePrompt = storedPromptRequestModel.RePrompt,
                            OnlyFromList = storedPromptRequestModel.OnlyFromList,
                            ReturnDiffField = storedPromptRequestModel.ReturnDiffField,
                            PromptBoxHeight = storedPromptRequestModel.PromptBoxHeight,
                            PromptBoxWidth = storedPromptRequestModel.PromptBoxWidth,
                            Constraints = storedPromptRequestModel.Constraints
                        };
                        _storedPromptValidator.ValidateCreateStoredPromptRequest(createStoredPromptRequest);
                        recId = _storedPromptRepository.InsertStoredPrompt(createStoredPromptRequest);

                        // The inserted record is read back by the new id so the change log can use
                        // its stored name and id; the null-conditional accesses let a missing
                        // read-back pass null into the change logger instead of throwing here.
                        var storedPromptData = _storedPromptRepository.GetStoredPromptByRecId(recId);
                        ChangeLogState changeLogState;
                        // Only an after-image is recorded for inserts, as there is no prior state
                        // to capture.
                        if (_changeLogger.IsChangeLogRequired(_sessionContext, "insert", storedPromptData?.PromptName, "Frs_def_stored_prompts#", out changeLogState))
                        {
                            changeLogState.NewXml = _changeLogger.GetXml(connection, changeLogState.Bo, storedPromptData?.RecId);
                            _changeLogger.LogChangeLog(_sessionContext, connection, new[] { changeLogState });
                        }
                    }
                    // The returned id is the one reported by the repository's update or insert
                    // call, not the one in the request.
                    return recId;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
