/*
 * Accumulates the outcome of a save as plain error and warning messages, data conflicts and
 * validation errors, both keyed by object id with per-field detail beneath. The constructor
 * creates the two dictionaries, so the add and merge methods index into them without null checks;
 * the message lists stay null until first used. Every error-adding method clears the
 * prompt-required flag, while merging another instance ends by restoring that instance's flag.
 * GetMessageText flattens everything into one semicolon-joined string.
 */
namespace DataLayer
{
    using System.Collections.Generic;
    using System.Linq;

    using SaaS.Exceptions;
    using SaaS.Shared;

    /// <summary>
    /// One conflicting field: the value the caller started from, the value it tried to write, and
    /// the stored value, which GetMessageText reports as the db value.
    /// </summary>
    public class DataConflictFieldError
    {
        public string fieldDataIndex;
        public string fieldLabel;
        public object fieldOldValue;
        public object fieldNewValue;
        public object fieldCurrentValue;
    }

    /// <summary>
    /// Entries created by AddDataConflictError start with an empty objectMessages list; fieldErrors
    /// stays null until the first field conflict, then is keyed by field data index.
    /// </summary>
    public class DataConflictObjectError
    {
        public string objectId;
        public string objectType;
        public List<string> objectMessages;
        public SerializableDictionary<string, DataConflictFieldError> fieldErrors;
    }

    /// <summary>
    /// Messages accumulate per field; the label is set only when the entry is first created.
    /// </summary>
    public class ValidationFieldError
    {
        public string fieldDataIndex;
        public string fieldLabel;
        public List<string> fieldMessages;
    }

    /// <summary>
    /// objectMessages and fieldErrors are both created lazily by AddValidationError, so either can
    /// be null.
    /// </summary>
    public class ValidationObjectError
    {
        public string objectId;
        public string objectDisplayName;
        public string objectType;

        public List<string> objectMessages;
        public SerializableDictionary<string, ValidationFieldError> fieldErrors;
    }

    public class SaveResponseErrors
    {
        public List<string> errorMessages;
        public List<string> warningMessages;
        /// <summary>
        /// Keyed by object id; set in the constructor, so callers here never see it null.
        /// </summary>
        public SerializableDictionary<string, DataConflictObjectError> dataConflictErrors;
        public SerializableDictionary<string, ValidationObjectError> validationErrors;
        public SaasExceptionData saasExceptionData;


        /// <summary>
        /// Backing field for IsPromptRequired; every error-adding method resets it to false, so a
        /// prompt only stands until the next error is added.
        /// </summary>
        bool promptRequiredError;

        /// <summary>
        /// Warnings never count as errors; a pending prompt does even with no messages.
        /// </summary>
        public bool HasErrors()
        {
            return HasResponseErrors() || IsPromptRequired;
        }

        /// <summary>
        /// Null-tolerant because errorMessages is lazy and the dictionaries are public fields;
        /// warnings and saasExceptionData are ignored.
        /// </summary>
        public bool HasResponseErrors()
        {
            return (errorMessages != null && errorMessages.Count > 0) || (null != dataConflictErrors && dataConflictErrors.Count > 0) ||
              (null != validationErrors && validationErrors.Count > 0);
        }


        public bool IsPromptRequired
        {
            get { return promptRequiredError; }
            internal set { promptRequiredError = value; }
        }

        public bool HasDataConflictError()
        {
            return null != dataConflictErrors && dataConflictErrors.Any();
        }

        /// <summary>
        /// Order is plain errors, then validation, then conflicts. The trailing S._S(".") character
        /// is trimmed from each message, which is prefixed "Type(id): " or "Type(id).Label: ", then
        /// joined with "; ". For example, one error plus one field validation message gives "msg;
        /// Type(id).Label: msg" followed by that character once.
        /// </summary>
        public string GetMessageText()
        {
            var messages = new List<string>();
            if (errorMessages != null && errorMessages.Count > 0)
            {
                // TrimEnd removes every trailing occurrence, not just one, so the suffix added at
                // the end never doubles.
                messages.AddRange(errorMessages.Select(s => s.TrimEnd(System.Convert.ToChar(S._S(".")))));
            }

            if (null != validationErrors && validationErrors.Count > 0)
            {
                foreach (var dBOp in validationErrors)
                {
                    if (dBOp.Value.objectMessages != null && dBOp.Value.objectMessages.Count > 0)
                    {
                        messages.AddRange(dBOp.Value.objectMessages.Select(s => string.Format("{0}({1}): {2}",
                          dBOp.Value.objectType, dBOp.Value.objectId, s.TrimEnd(System.Convert.ToChar(S._S("."))))));
                    }

                    // fieldErrors is null for objects that only have object-level messages.
                    if (null != dBOp.Value.fieldErrors && dBOp.Value.fieldErrors.Count > 0)
                    {
                        foreach (var fWOp in dBOp.Value.fieldErrors)
                        {
                            messages.AddRange(fWOp.Value.fieldMessages.Select(s => string.Format("{0}({1}).{2}: {3}",
                              dBOp.Value.objectType, dBOp.Value.objectId, fWOp.Value.fieldLabel, s.TrimEnd(System.Convert.ToChar(S._S("."))))));
                        }
                    }
                }
            }

            if (null != dataConflictErrors && dataConflictErrors.Count > 0)
            {
                foreach (var dCOp in dataConflictErrors)
                {
                    messages.AddRange(dCOp.Value.objectMessages.Select(s => string.Format("{0}({1}): {2}",
                      dCOp.Value.objectType, dCOp.Value.objectId, s.TrimEnd(System.Convert.ToChar(S._S("."))))));
                    if (null != dCOp.Value.fieldErrors)
                    {
                        messages.AddRange(dCOp.Value.fieldErrors.Select(e => S._S("{0}({1}).{2}: old value '{3}', new value '{4}', db value '{5}'",
                          dCOp.Value.objectType, dCOp.Value.objectId, e.Value.fieldLabel,
                          System.Convert.ToString(e.Value.fieldOldValue), System.Convert.ToString(e.Value.fieldNewValue), System.Convert.ToString(
                            e.Value.fieldCurrentValue))));
                    }
                }
            }

            // Only the last message gets the suffix; with no messages the method returns an empty
            // string.
            if (messages.Any())
            {
                messages[messages.Count - 1] += S._S(".");
            }

            return string.Join("; ", messages);
        }

        /// <summary>
        /// Duplicates are detected with List.Contains, which compares strings exactly and
        /// case-sensitively.
        /// </summary>
        public void AddError(string message)
        {
            promptRequiredError = false;

            if (null == errorMessages)
            {
                errorMessages = new List<string>();
            }

            // Don't allow duplicate errors
            if (!errorMessages.Contains(message))
            {
                errorMessages.Add(message);
            }
        }

        public void AddErrors(params string[] errors)
        {
            promptRequiredError = false;

            // The cast is required: passing the array directly would bind back to this params
            // overload and recurse forever.
            AddErrors((IEnumerable<string>)errors);
        }

        /// <summary>
        /// errors must not be null, since foreach would throw; each item goes through AddError and
        /// is deduplicated there.
        /// </summary>
        public void AddErrors(IEnumerable<string> errors)
        {
            promptRequiredError = false;

            foreach (var error in errors)
            {
                AddError(error);
            }
        }

        /// <summary>
        /// Merges another instance into this one; reponseErrors must not be null. Plain messages
        /// are deduplicated via AddError.
        /// </summary>
        public void AddErrors(SaveResponseErrors reponseErrors)
        {
            promptRequiredError = false;

            if (null != reponseErrors.errorMessages)
            {
                AddErrors(reponseErrors.errorMessages);
            }

            if (null != reponseErrors.dataConflictErrors)
            {
                foreach (var item in reponseErrors.dataConflictErrors)
                {
                    DataConflictObjectError existingConflict;
                    if (!dataConflictErrors.TryGetValue(item.Key, out existingConflict))
                    {
                        // The incoming object is stored itself, so both instances then share it
                        // and later changes through either are seen by both.
                        dataConflictErrors.Add(item.Key, item.Value);
                        continue;
                    }

                    if (null != item.Value.objectMessages)
                    {
                        foreach (var message in item.Value.objectMessages)
                        {
                            // Because the entry already exists, AddDataConflictError ignores the
                            // type argument; it is used only when creating an entry.
                            AddDataConflictError(item.Key, existingConflict.objectType, message, null, null, null, null, null);
                        }
                    }

                    if (null != item.Value.fieldErrors)
                    {
                        foreach (var field in item.Value.fieldErrors)
                        {
                            // Values for a field index already present overwrite the existing
                            // ones, so the incoming instance wins.
                            AddDataConflictError(item.Key, existingConflict.objectType, null, field.Key, field.Value.fieldLabel,
                              field.Value.fieldOldValue, field.Value.fieldNewValue, field.Value.fieldCurrentValue);
                        }
                    }
                }
            }

            if (null != reponseErrors.validationErrors)
            {
                foreach (var item in reponseErrors.validationErrors)
                {
                    ValidationObjectError existingValidation;
                    if (!validationErrors.TryGetValue(item.Key, out existingValidation))
                    {
                        validationErrors.Add(item.Key, item.Value);
                        continue;
                    }

                    if (null != item.Value.objectMessages)
                    {
                        foreach (var message in item.Value.objectMessages)
                        {
                            AddValidationError(item.Key, existingValidation.objectType, message, null, null, existingValidation.objectDisplayName);
                        }
                    }

                    if (null != item.Value.fieldErrors)
                    {
                        foreach (var field in item.Value.fieldErrors)
                        {
                            // A field entry without a message list contributes nothing and is
                            // skipped.
                            if (null == field.Value.fieldMessages)
                            {
                                continue;
                            }

                            foreach (var message in field.Value.fieldMessages)
                            {
                                AddValidationError(item.Key, existingValidation.objectType, message, field.Key, field.Value.fieldLabel, existingValidation.objectDisplayName);
                            }
                        }
                    }
                }
            }

            // This method already cleared the flag, so the result equals the incoming instance's
            // flag.
            promptRequiredError |= reponseErrors.promptRequiredError;
        }

        /// <summary>
        /// Unlike AddError there is no duplicate check, and the prompt flag is left untouched.
        /// </summary>
        public void AddWarning(string message)
        {
            if (null == warningMessages)
            {
                warningMessages = new List<string>();
            }

            warningMessages.Add(message);
        }

        /// <summary>
        /// Finds or creates the entry for objectId; objectType is used only on creation. The object
        /// message is appended without deduplication. A field conflict creates or reuses the entry
        /// for fieldDataIndex and overwrites its label and all three values, so the last call wins.
        /// Null message and field index only ensure the entry exists.
        /// </summary>
        public void AddDataConflictError(string objectId, string objectType, string objectMessage,
          string fieldDataIndex, string fieldLabel, object fieldOldValue, object fieldNewValue, object fieldCurrentValue)
        {
            promptRequiredError = false;

            DataConflictObjectError dataConflictError;
            if (!dataConflictErrors.TryGetValue(objectId, out dataConflictError))
            {
                dataConflictError = new DataConflictObjectError { objectId = objectId, objectType = objectType, objectMessages = new List<string>() };
                dataConflictErrors.Add(objectId, dataConflictError);
            }

            if (objectMessage != null)
            {
                // Entries merged in by AddErrors can arrive with a null list.
                if (dataConflictError.objectMessages == null)
                {
                    dataConflictError.objectMessages = new List<string>();
                }
                dataConflictError.objectMessages.Add(objectMessage);
            }

            if (null != fieldDataIndex)
            {
                // Created on the first field conflict; the names feed the dictionary's own
                // messages.
                dataConflictError.fieldErrors ??= new SerializableDictionary<string, DataConflictFieldError> { DictionaryName = "Field errors", KeyNotFoundExceptionMessage = "Field error was not found." };

                DataConflictFieldError fieldError;
                if (!dataConflictError.fieldErrors.TryGetValue(fieldDataIndex, out fieldError))
                {
                    fieldError = new DataConflictFieldError { fieldDataIndex = fieldDataIndex };
                    dataConflictError.fieldErrors.Add(fieldDataIndex, fieldError);
                }

                fieldError.fieldLabel = fieldLabel;
                fieldError.fieldOldValue = fieldOldValue;
                fieldError.fieldNewValue = fieldNewValue;
                fieldError.fieldCurrentValue = fieldCurrentValue;
            }
        }

        /// <summary>
        /// A null fieldDataIndex records an object-level message; otherwise the message goes under
        /// that field. objectType and displayName are used only when the object entry is created.
        /// </summary>
        internal void AddValidationError(string objectId, string objectType, string message, string fieldDataIndex, string fieldLabel, string displayName)
        {
            promptRequiredError = false;

            ValidationObjectError validationError;
            if (!validationErrors.TryGetValue(objectId, out validationError))
            {
                validationError = new ValidationObjectError { objectId = objectId, objectType = objectType, objectDisplayName = displayName };
                validationErrors.Add(objectId, validationError);
            }

            if (null == fieldDataIndex)
            {
                if (null == validationError.objectMessages)
                {
                    validationError.objectMessages = new List<string>();
                }

                validationError.objectMessages.Add(message);
                return;
            }

            validationError.fieldErrors ??= new SerializableDictionary<string, ValidationFieldError> { DictionaryName = "Field errors", KeyNotFoundExceptionMessage = "Field error was not found" };

            ValidationFieldError fieldError;
            if (!validationError.fieldErrors.TryGetValue(fieldDataIndex, out fieldError))
            {
                fieldError = new ValidationFieldError { fieldDataIndex = fieldDataIndex, fieldLabel = fieldLabel, fieldMessages = new List<string>() };
                validationError.fieldErrors.Add(fieldDataIndex, fieldError);
            }

            // Field messages are appended without deduplication.
            fieldError.fieldMessages.Add(message);
        }

        /// <summary>
        /// Only the two dictionaries are created here; errorMessages and warningMessages stay null
        /// until their first add.
        /// </summary>
        public SaveResponseErrors()
        {
            this.dataConflictErrors = new SerializableDictionary<string, DataConflictObjectError> { DictionaryName = "Data conflict error", KeyNotFoundExceptionMessage = "Data conflict error was not found." };
            this.validationErrors = new SerializableDictionary<string, ValidationObjectError> { DictionaryName = "Validation errors", KeyNotFoundExceptionMessage = "Validation error was not found." };
        }
    }
}
