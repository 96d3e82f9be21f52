/*
 * Reads and saves stored values through a repository, with a validator checking each request
 * before a write and a change logger recording record XML around updates and inserts.
 * SaveStoredValue picks update or insert by whether the model has a record id, filling unset
 * fields of an update from the existing record. SetUserSpecificStoredValue writes only a new value
 * to an existing record. All change-log XML is read through the injected connection.
 */
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using System;
using System.Runtime.CompilerServices;
using DataLayer;
using DataLayer.StoredValues;
using DataLayer.StoredValues.Definition;
using DataLayer.StoredValues.Requests;
using SaaS.WebUI.AdminUI.StoredValues;
using SaaS.WebUI.ChangeLoggerHelper;
using ServiceManager.CommonTypes.MasterDefinition;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class StoredValueHelper : IStoredValueHelper
    {

        private readonly IStoredValuesValidator _storedValuesValidator;
        private readonly IStoredValuesRepository _storedValuesRepository;
        private readonly ISessionContext _sessionContext;
        private readonly IConnection _connection;
        private readonly IChangeLogger _changeLogger;
        /// <summary>
        /// The session context is passed to the change logger's SetTxIdInSessionContext once, at
        /// construction.
        /// </summary>
        public StoredValueHelper(IStoredValuesValidator storedValuesValidator, IStoredValuesRepository storedValuesRepository, ISessionContextEx sessionContext, IConnection connection, IChangeLogger changeLogger)
        {
            _storedValuesValidator = storedValuesValidator;
            _storedValuesRepository = storedValuesRepository;
            _connection = connection;
            _sessionContext = sessionContext;
            _changeLogger = changeLogger;
            _changeLogger.SetTxIdInSessionContext(sessionContext);
        }

        public StoredValue GetStoredValueByRecId(string Id)
        {
            try
            {
                return _storedValuesRepository.GetStoredValueByRecId(Id);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Unlike the other reads, repository exceptions here propagate without a catch.
        /// </summary>
        public StoredValue TryGetUserSpecificValue(string Id)
        {
            return _storedValuesRepository.TryGetUserSpecificValue(Id);
        }

        public void SetUserSpecificStoredValue(string Id, string value)
        {
            StoredValue storedValue = _storedValuesRepository.GetStoredValueByRecId(Id);
            // An unknown id is ignored silently: nothing is validated or written, and the caller
            // gets no signal.
            if (storedValue == null)
            {
                return;
            }
            // The request is built from the stored record plus the new value only so the validator
            // can check it; the actual write passes just the id and value to
            // ExecuteUpdateStoredValue.
            var request = new UpdateStoredValueRequest
            {
                RecId = Id,
                Value = value,
                Description = storedValue.Description,
                Type = storedValue.Type,
                Name = storedValue.Name,
                SessionPersistent = storedValue.SessionPersistent,
                UserSpecific = storedValue.UserSpecific
            };
            _storedValuesValidator.ValidateUpdateStoredValueRequest(request);
            _storedValuesRepository.ExecuteUpdateStoredValue(Id, value);            
        }

        public string SaveStoredValue(StoredValueRequestModel storedValueRequestModel)
        {
            try
            {
                string recId = string.Empty;
                

                // A non-empty RecId selects the update path; a null or empty one inserts a new
                // stored value.
                if (!string.IsNullOrEmpty(storedValueRequestModel.RecId))
                {
                    var s = _storedValuesRepository.GetStoredValueByRecId(storedValueRequestModel.RecId);
                    // Nullable flags and a null description left unset by the caller fall back to
                    // the stored record, so a partial update keeps existing settings; for example,
                    // SessionPersistent null with the stored record true stays true.
                    if (s != null)
                    {
                        storedValueRequestModel.SessionPersistent = storedValueRequestModel.SessionPersistent != null ?
                            storedValueRequestModel.SessionPersistent : s.SessionPersistent;
                        storedValueRequestModel.UserSpecific = storedValueRequestModel.UserSpecific != null ?
                            storedValueRequestModel.UserSpecific : s.UserSpecific;
                        storedValueRequestModel.Description = storedValueRequestModel.Description ?? s.Description;
                    }
                    // Flags still null here, as when no record was found, become false;
                    // UserSpecific null with no stored record therefore writes false.
                    var updateStoredValueRequest = new UpdateStoredValueRequest
                    {
                        RecId = storedValueRequestModel.RecId,
                        Name = storedValueRequestModel.Name,
                        Description = storedValueRequestModel.Description,
                        SessionPersistent = storedValueRequestModel.SessionPersistent == null ? false : (bool)storedValueRequestModel.SessionPersistent,
                        Type = storedValueRequestModel.Type,
                        UserSpecific = storedValueRequestModel.UserSpecific == null ? false : (bool)storedValueRequestModel.UserSpecific,
                        Value = storedValueRequestModel.Value
                    };
                    _storedValuesValidator.ValidateUpdateStoredValueRequest(updateStoredValueRequest);
                    ChangeLogState changeLogState;
                    // The before-image is read ahead of UpdateStoredValue; the later null check on
                    // changeLogState decides whether the after-image is read and the change log
                    // written.
                    if (_changeLogger.IsChangeLogRequired(_sessionContext, "update", updateStoredValueRequest.Name, "Frs_def_stored_values#", out changeLogState))
                    {
                        changeLogState.OldXml = _changeLogger.GetXml(_connection, changeLogState.Bo, updateStoredValueRequest.RecId);
                    }
                    recId = _storedValuesRepository.UpdateStoredValue(updateStoredValueRequest);
                   if (changeLogState != null)
                   {
                        changeLogState.NewXml = _changeLogger.GetXml(_connection, changeLogState.Bo, updateStoredValueRequest.RecId);
                        _changeLogger.LogChangeLog(_sessionContext, _connection, new[] { changeLogState });
                    }

                }
                else
                {
                    // A missing description is stored as an empty string, and both flags default
                    // to false when unset.
                    var createStoredValueRequest = new CreateStoredValueRequest
                    {
                        Name = storedValueRequestModel.Name,
                        Description = storedValueRequestModel.Description ?? string.Empty,
                        SessionPersistent = storedValueRequestModel.SessionPersistent == null ? false : (bool)storedValueRequestModel.SessionPersistent,
                        Type = storedValueRequestModel.Type,
                        UserSpecific = storedValueRequestModel.UserSpecific == null ? false : (bool)storedValueRequestModel.UserSpecific,
                        Value = storedValueRequestModel.Value
                    };
                    _storedValuesValidator.ValidateCreateStoredValueRequest(createStoredValueRequest);
                    recId = _storedValuesRepository.InsertStoredValue(createStoredValueRequest);

                    // The new record is read back by the id the insert returned, so the change log
                    // uses the stored name and id; a failed read-back passes null through the
                    // null-conditional accesses.
                    var storedValuesData = _storedValuesRepository.GetStoredValueByRecId(recId);
                    ChangeLogState changeLogState;
                    if (_changeLogger.IsChangeLogRequired(_sessionContext, "insert", storedValuesData?.Name, "Frs_def_stored_values#", out changeLogState))
                    {
                        changeLogState.NewXml = _changeLogger.GetXml(_connection, changeLogState.Bo, storedValuesData?.RecId);
                        _changeLogger.LogChangeLog(_sessionContext, _connection, new[] { changeLogState });
                    }
                }
                // Returns the id from the repository's update or insert call.
                return recId;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
