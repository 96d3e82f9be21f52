/*
 * Admin entry points for stored values, like the stored prompt controller but saving in batches:
 * one call can carry many creates and many updates. Every method catches exceptions and returns
 * them as the response Message with Ok false. Saving validates everything first, checking names
 * unique within the batch ignoring case and then each request against the repository, before
 * bulk-inserting the creates and applying the updates one by one. Each insert, update and delete
 * is change-logged with XML snapshots taken on the correct side of the write. Deletion is refused
 * while the value's name is still referenced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.Shared;
using DataLayer;
using DataLayer.StoredValues;
using SaaS.WebUI.ChangeLoggerHelper;
using SaaS.WebUI.AdminUI.Controllers;
using DataLayer.StoredValues.Definition;
using DataLayer.StoredValues.Requests;

namespace SaaS.WebUI.AdminUI.StoredValues
{
    public class StoredValuesController : IStoredValuesController
    {
        private readonly IStoredValuesRepository _storedValuesRepository;
        private readonly IStoredValuesValidator _storedValuesValidator;
        private readonly IValidateOnSave2 _validator;
        private readonly ISessionContext _sessionContext;
        private readonly IConnection _connection;
        /// <summary>
        /// Shared by every write path with the session and connection.
        /// </summary>
        private readonly IChangeLogger _changeLogger;

        public StoredValuesController(IStoredValuesRepository storedValuesRepository,
                                      IStoredValuesValidator storedValuesValidator,
                                      IValidateOnSave2 validator,
                                      ISessionContextEx sessionContext,
                                      IConnection connection,
                                      IChangeLogger changeLogger)
        {
            _storedValuesRepository = storedValuesRepository;
            _storedValuesValidator = storedValuesValidator;
            _validator = validator;
            _sessionContext = sessionContext;
            _connection = connection;
            _changeLogger = changeLogger;
            // Runs once per instance, before any method logs, tying log entries to the session's
            // transaction id.
            _changeLogger.SetTxIdInSessionContext(sessionContext);
        }

        /// <summary>
        /// Either list may be null. The returned ids hold the inserted ids first, then one per
        /// update in request order.
        /// </summary>
        public SaveStoredValuesResponse SaveStoredValues(List<CreateStoredValueRequest> createStoredValueRequests,
                                                         List<UpdateStoredValueRequest> updateStoredValueRequests)
        {
            List<string> storedValuesIds = new List<string>();
            try
            {
                if (updateStoredValueRequests != null)
                {
                    // With updates present, names must be unique across updates and creates
                    // together, ignoring case; an update named "Rate" and a create named "rate"
                    // fail before any write.
                    _storedValuesValidator.ValidateUniqueNames(updateStoredValueRequests.Select(i => i.Name).Concat(createStoredValueRequests?.Select(i => i.Name) ?? Enumerable.Empty<string>()));
                    // Every update is validated against the repository before any insert runs, so
                    // these name checks see the stored data as it was before this batch.
                    updateStoredValueRequests.ForEach(i => _storedValuesValidator.ValidateUpdateStoredValueRequest(i));
                }
                if (createStoredValueRequests != null)
                {
                    // Creates are checked among themselves here, which covers the case where no
                    // updates were sent.
                    _storedValuesValidator.ValidateUniqueNames(createStoredValueRequests.Select(i => i.Name));
                    createStoredValueRequests.ForEach(i => _storedValuesValidator.ValidateCreateStoredValueRequest(i));

                    // A null result from the bulk insert counts as no ids, which also skips insert
                    // logging.
                    storedValuesIds.AddRange(_storedValuesRepository.BulkInsertStoredValues(createStoredValueRequests) ?? new List<string>());

                    // The bulk insert returns only ids, so each new record is read back to get the
                    // name that the change-log check needs.
                    foreach (var recId in storedValuesIds)
                    {
                        var storedValue = _storedValuesRepository.GetStoredValueByRecId(recId);
                        if (_changeLogger.IsChangeLogRequired(_sessionContext, "insert", storedValue?.Name,
                                                              "Frs_def_stored_values#", out ChangeLogState changeLogState))
                        {
                            changeLogState.NewXml = _changeLogger.GetXml(_connection, changeLogState.Bo, storedValue?.RecId);
                            _changeLogger.LogChangeLog(_sessionContext, _connection, changeLogState);
                        }
                    }
                }
                if (updateStoredValueRequests != null)
                {
                    // Updates are applied one at a time so each gets its own before and after XML
                    // around its write.
                    foreach (var storedValue in updateStoredValueRequests)
                    {
                        if (_changeLogger.IsChangeLogRequired(_sessionContext, "update", storedValue.Name,
                                                              "Frs_def_stored_values#", out ChangeLogState changeLogState))
                        {
                            // The old XML has to be read here, before UpdateStoredValue changes
                            // the row.
                            changeLogState.OldXml = _changeLogger.GetXml(_connection, changeLogState.Bo, storedValue.RecId);
                        }

                        storedValuesIds.Add(_storedValuesRepository.UpdateStoredValue(storedValue));

                        // Logging keys on the out state being non-null, not on the return value of
                        // the check above.
                        if (changeLogState != null)
                        {
                            changeLogState.NewXml = _changeLogger.GetXml(_connection, changeLogState.Bo, storedValue.RecId);
                            _changeLogger.LogChangeLog(_sessionContext, _connection, changeLogState);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any ids gathered before the failure are dropped from the response, and the
                // message is the exception's.
                return new SaveStoredValuesResponse { Message = e.Message };
            }
            return new SaveStoredValuesResponse { StoredValuesIds = storedValuesIds, Ok = true };
        }

        /// <summary>
        /// A null id throws to the caller since the check is outside the try; repository failures
        /// become a Message. For an unknown id the response is Ok with whatever the repository
        /// returned.
        /// </summary>
        public GetStoredValueResponse GetStoredValueById(string recId)
        {
            if (recId == null)
                throw new ArgumentNullException("recId");

            StoredValue sv;
            try
            {
                sv = _storedValuesRepository.GetStoredValueByRecId(recId);
            }
            catch (Exception e)
            {
                return new GetStoredValueResponse { Message = e.Message };
            }

            return new GetStoredValueResponse { Ok = true, StoredValue = sv };
        }

        /// <summary>
        /// Copies the repository result into a list; on failure StoredValues stays null.
        /// </summary>
        public GetStoredValuesResponse ListStoredValues()
        {
            IEnumerable<StoredValue> storedValues;
            try
            {
                storedValues = _storedValuesRepository.GetAllStoredValues();
            }
            catch (Exception e)
            {
                return new GetStoredValuesResponse { Message = e.Message };
            }
            return new GetStoredValuesResponse { StoredValues = storedValues.ToList(), Ok = true };
        }

        /// <summary>
        /// Refuses a missing request or empty RecId, then returns Ok false when the value is
        /// unknown or still referenced; only otherwise is the old state captured and the row
        /// deleted.
        /// </summary>
        public DeleteStoredValueResponse DeleteStoredValue(DeleteStoredValueRequest deleteStoredValuesRequest)
        {
            if (deleteStoredValuesRequest == null || string.IsNullOrEmpty(deleteStoredValuesRequest.RecId))
            {
                return new DeleteStoredValueResponse { Message = "Incomplete request" };
            }

            try
            {
                var sv = _storedValuesRepository.GetStoredValueByRecId(deleteStoredValuesRequest.RecId);
                if (sv == null)
                {
                    return new DeleteStoredValueResponse { Message = S._S("Stored value not found.") };
                }
                // References are looked up by Name, not RecId; Errors feed the detailed message.
                var valid = _validator.CheckForStoredValueReferences(sv.Name);
                if (!valid.Ok)
                {
                    return new DeleteStoredValueResponse
                    {
                        Ok = false,
                        Message = S._S("The Stored Value cannot be deleted because it is in-use."),
                        DetailedMessage = S._S(GetDetailedMessageFromDeleteErrors(sv.Name, valid.Errors))
                    };
                }

                // A delete logs only OldXml, read before the row is removed.
                if (_changeLogger.IsChangeLogRequired(_sessionContext, "delete", sv?.Name, "Frs_def_stored_values#",
                                                      out ChangeLogState changeLogState))
                {
                    changeLogState.OldXml = _changeLogger.GetXml(_connection, changeLogState.Bo, sv?.RecId);
                }

                _storedValuesRepository.DeleteStoredValue(deleteStoredValuesRequest.RecId);

                if (changeLogState != null)
                {
                    _changeLogger.LogChangeLog(_sessionContext, _connection, changeLogState);
                }
            }
            catch (Exception e)
            {
                return new DeleteStoredValueResponse { Message = e.Message };
            }
            return new DeleteStoredValueResponse { Ok = true };
        }

        /// <summary>
        /// Same grouping as the prompt version, with the phrase "Stored Value &lt;name&gt;
        /// referenced in" and an ordinal StartsWith. For name Rate, "Stored Value Rate referenced
        /// in Rule X" is listed as "Rule X" under the heading "Stored Value Rate referenced in:".
        /// </summary>
        private string GetDetailedMessageFromDeleteErrors(string storedValueName, IEnumerable<string> errors)
        {
            if (errors == null || !errors.Any())
            {
                return null;
            }

            // Check if level 0 errors available
            var mainErrorTarget = "Stored Value " + storedValueName + " referenced in";
            // Contains is looser than the StartsWith below, so an error with the phrase mid-text
            // triggers the heading but is kept whole.
            if (errors.Any(e => e.Contains(mainErrorTarget)))
            {
                return mainErrorTarget + ":\n" + string.Join("\n", errors.Select(e =>
                            e.StartsWith(mainErrorTarget, StringComparison.Ordinal) && e.Length > mainErrorTarget.Length
                                ? e.Substring(mainErrorTarget.Length + 1, e.Length - mainErrorTarget.Length - 1)
                                : e));
            }

            // level 0 errors not found -> return all errors as-is
            return string.Join("\n\n", errors);
        }
    }
}
