/*
 * Admin entry points to save, fetch, list and delete stored prompts, each returning a response
 * object instead of throwing: any exception inside the try blocks becomes the response Message
 * with Ok left false. Saves and deletes run the validator or a reference check first, then the
 * repository call, and wrap each write in change logging. For a change log the record's XML is
 * captured with GetXml before an update or delete and after an insert or update, so those calls
 * must stay on their side of the repository write. A delete is refused while
 * CheckForStoredPromptReferences reports the prompt's name in use.
 */
using System;
using System.Linq;
using SaaS.Shared;
using DataLayer;
using SaaS.WebUI.ChangeLoggerHelper;
using SaaS.WebUI.AdminUI.Controllers;
using DataLayer.StoredPrompts;
using DataLayer.StoredPrompts.Requests;
using System.Collections.Generic;
using DataLayer.StoredPrompts.Definition;

namespace SaaS.WebUI.AdminUI.StoredPrompts
{
    public class StoredPromptsController : IStoredPromptsController
    {
        private readonly IStoredPromptRepository _storedPromptRepository;
        private readonly IStoredPromptValidator _storedPromptValidator;
        private readonly IValidateOnSave2 _validator;
        private readonly ISessionContext _sessionContext;
        private readonly IConnection _connection;
        /// <summary>
        /// All write paths log through this with the shared session and connection.
        /// </summary>
        private readonly IChangeLogger _changeLogger;

        public StoredPromptsController(IStoredPromptRepository storedPromptRepository,
                                      IStoredPromptValidator storedPromptValidator,
                                      IValidateOnSave2 validator,
                                      ISessionContextEx sessionContext,
                                      IConnection connection,
                                      IChangeLogger changeLogger)
        {
            _storedPromptRepository = storedPromptRepository;
            _storedPromptValidator = storedPromptValidator;
            _validator = validator;
            _sessionContext = sessionContext;
            _connection = connection;
            _changeLogger = changeLogger;
            // Runs once per controller instance, before any method can log a change, tying later
            // log entries to the session's transaction id.
            _changeLogger.SetTxIdInSessionContext(sessionContext);
        }

        /// <summary>
        /// Either request may be null and both may be given; the create runs before the update, and
        /// when both succeed the returned id is the update's.
        /// </summary>
        public SaveStoredPromptResponse SaveStoredPrompt(CreateStoredPromptRequest createStoredPromptRequest, UpdateStoredPromptRequest updateStoredPromptRequest)
        {
            string storedPromptId = string.Empty;
            try
            {
                // For a create request ValidateRequest either returns true or throws, so the
                // insert runs only on a request that passed every check.
                if (createStoredPromptRequest != null && _storedPromptValidator.ValidateRequest(createStoredPromptRequest))
                {
                    storedPromptId = _storedPromptRepository.InsertStoredPrompt(createStoredPromptRequest);

                    // An insert log needs only the new state, read back by the id the repository
                    // just returned.
                    if (_changeLogger.IsChangeLogRequired(_sessionContext, "insert", createStoredPromptRequest?.PromptName,
                                                          "Frs_def_stored_prompts#", out ChangeLogState changeLogState))
                    {
                        changeLogState.NewXml = _changeLogger.GetXml(_connection, changeLogState.Bo, storedPromptId);
                        _changeLogger.LogChangeLog(_sessionContext, _connection, changeLogState);
                    }
                }

                if (updateStoredPromptRequest != null && _storedPromptValidator.ValidateRequest(updateStoredPromptRequest))
                {
                    // The old XML must be read before UpdateStoredPrompt runs; reading it
                    // afterwards would record the new state twice.
                    if (_changeLogger.IsChangeLogRequired(_sessionContext, "update", updateStoredPromptRequest.PromptName,
                                                          "Frs_def_stored_prompts#", out ChangeLogState changeLogState))
                    {
                        changeLogState.OldXml = _changeLogger.GetXml(_connection, changeLogState.Bo, updateStoredPromptRequest.RecId);
                    }

                    storedPromptId = _storedPromptRepository.UpdateStoredPrompt(updateStoredPromptRequest);

                    // Logging here keys on the out state being non-null rather than on the return
                    // value of the check above.
                    if (changeLogState != null)
                    {
                        changeLogState.NewXml = _changeLogger.GetXml(_connection, changeLogState.Bo, updateStoredPromptRequest.RecId);
                        _changeLogger.LogChangeLog(_sessionContext, _connection, changeLogState);
                    }
                }
            }
            catch (Exception e)
            {
                // Ok stays false and StoredPromptsId null; the message is the exception's,
                // including validator messages.
                return new SaveStoredPromptResponse { Message = e.Message };
            }
            return new SaveStoredPromptResponse { StoredPromptsId = storedPromptId, Ok = true };
        }

        /// <summary>
        /// A null id throws ArgumentNullException to the caller because the check sits outside the
        /// try; repository failures become a Message. If the repository returns null for an unknown
        /// id, the response is still Ok with a null StoredPrompt.
        /// </summary>
        public GetStoredPromptResponse GetStoredPromptById(string recId)
        {
            if (recId == null)
                throw new ArgumentNullException("recId");

            IStoredPrompt sp;
            try
            {
                sp = _storedPromptRepository.GetStoredPromptByRecId(recId);
            }
            catch (Exception e)
            {
                return new GetStoredPromptResponse { Message = e.Message };
            }

            return new GetStoredPromptResponse { Ok = true, StoredPrompt = sp };
        }

        /// <summary>
        /// Copies the repository result into a list for the response; on failure StoredPrompts
        /// stays null.
        /// </summary>
        public GetStoredPromptsResponse ListStoredPrompts()
        {
            IEnumerable<StoredPrompt> storedPrompts;
            try
            {
                storedPrompts = _storedPromptRepository.GetAllStoredPrompts();
            }
            catch (Exception e)
            {
                return new GetStoredPromptsResponse { Message = e.Message };
            }
            return new GetStoredPromptsResponse { StoredPrompts = storedPrompts.ToList(), Ok = true };
        }

        /// <summary>
        /// Refuses a missing request or empty RecId up front, then returns Ok false with a message
        /// when the id is unknown or the prompt is still referenced; only when neither applies is
        /// the old state captured and the row deleted.
        /// </summary>
        public DeleteStoredPromptResponse DeleteStoredPrompt(DeleteStoredPromptRequest deleteStoredPromptsRequest)
        {
            if (deleteStoredPromptsRequest == null || string.IsNullOrEmpty(deleteStoredPromptsRequest.RecId))
            {
                return new DeleteStoredPromptResponse { Message = "Incomplete request" };
            }

            try
            {
                var sp = _storedPromptRepository.GetStoredPromptByRecId(deleteStoredPromptsRequest.RecId);
                if (sp == null)
                {
                    return new DeleteStoredPromptResponse { Message = S._S("The stored prompt was not found.") };
                }
                // References are looked up by PromptName, not RecId; the returned Errors feed the
                // detailed message.
                var valid = _validator.CheckForStoredPromptReferences(sp.PromptName);
                if (!valid.Ok)
                {
                    return new DeleteStoredPromptResponse
                    {
                        Ok = false,
                        Message = S._S("The stored prompt cannot be deleted because it is in-use."),
                        DetailedMessage = S._S(GetDetailedMessageFromDeleteErrors(sp.PromptName, valid.Errors))
                    };
                }

                // A delete logs only OldXml, which must be read before the row is gone.
                if (_changeLogger.IsChangeLogRequired(_sessionContext, "delete", sp?.PromptName,
                                                      "Frs_def_stored_prompts#", out ChangeLogState changeLogState))
                {
                    changeLogState.OldXml = _changeLogger.GetXml(_connection, changeLogState.Bo, sp?.RecId);
                }

                _storedPromptRepository.DeleteStoredPrompt(deleteStoredPromptsRequest.RecId);

                if (changeLogState != null)
                {
                    _changeLogger.LogChangeLog(_sessionContext, _connection, changeLogState);
                }
            }
            catch (Exception e)
            {
                return new DeleteStoredPromptResponse { Message = e.Message };
            }
            return new DeleteStoredPromptResponse { Ok = true };
        }

        /// <summary>
        /// Groups reference errors under one heading when any mentions "Stored Prompt &lt;name&gt;
        /// referenced in"; each error that starts with that phrase and is longer loses the phrase
        /// plus the one character after it. For name Tax, errors "Stored Prompt Tax referenced in
        /// Form A" and "Other issue" become "Stored Prompt Tax referenced in:\nForm A\nOther
        /// issue". Without a match the errors are joined by blank lines, and null or empty errors
        /// give null.
        /// </summary>
        private string GetDetailedMessageFromDeleteErrors(string StoredPromptName, IEnumerable<string> errors)
        {
            if (errors == null || !errors.Any())
            {
                return null;
            }

            // Check if level 0 errors available
            var mainErrorTarget = "Stored Prompt " + StoredPromptName + " referenced in";
            // Contains is looser than the StartsWith below, so an error carrying the phrase
            // mid-text triggers the heading but is listed whole.
            if (errors.Any(e => e.Contains(mainErrorTarget)))
            {
                return mainErrorTarget + ":\n" + string.Join("\n", errors.Select(e =>
                            e.StartsWith(mainErrorTarget) && e.Length > mainErrorTarget.Length
                                ? e.Substring(mainErrorTarget.Length + 1, e.Length - mainErrorTarget.Length - 1)
                                : e));
            }

            // level 0 errors not found -> return all errors as-is
            return string.Join("\n\n", errors);
        }
    }
}
