/*
 * Checks create and update requests for stored prompts before the controller writes them,
 * signalling rejection by throwing StoredPromptDataException rather than returning false.
 * ValidateRequest picks the create or update path by runtime type; both run the shared field
 * checks first, then compare against the repository. A create must not reuse an existing RecId or
 * name, and an update must target an existing RecId and not take another record's name, with names
 * compared ignoring case. A Date/Time default is rewritten in place on the request as a side
 * effect of passing validation.
 */
using System;
using System.Globalization;
using System.Linq;
using DataLayer.StoredPrompts;
using DataLayer.StoredPrompts.Definition;
using DataLayer.StoredPrompts.Requests;
using SaaS.Shared;

namespace SaaS.WebUI.AdminUI.StoredPrompts
{
    public class StoredPromptValidator : IStoredPromptValidator
    {
        private IStoredPromptRepository _storedPromptRepository;

        public StoredPromptValidator(IStoredPromptRepository storedPromptRepository)
        {
            _storedPromptRepository = storedPromptRepository;
        }

        /// <summary>
        /// Returns false only for a request that is neither a create nor an update, including null;
        /// for those two kinds it either returns true or throws.
        /// </summary>
        public bool ValidateRequest(IStoredPromptRequest request)
        {
            if (request is CreateStoredPromptRequest createStoredPromptRequest)
            {
                return ValidateCreateStoredPromptRequest(createStoredPromptRequest);

            }
            else if (request is UpdateStoredPromptRequest updateStoredPromptRequest)
            {
                return ValidateUpdateStoredPromptRequest(updateStoredPromptRequest);
            }

            return false;
        }

        public bool ValidateCreateStoredPromptRequest(CreateStoredPromptRequest request)
        {
            ValidateStoredPromptRequest(request);

            // A create may carry its own RecId; only when it does must that id be unused in the
            // repository.
            if (request.RecId != null && _storedPromptRepository.GetStoredPromptByRecId(request.RecId) != null)
            {
                throw new StoredPromptDataException(S._E("Stored prompt with the provided Id \"" + request.RecId + "\" already exists on the target system. "));
            }

            // Loads every stored prompt and compares names ignoring case, so creating "Region"
            // fails when "REGION" already exists.
            if (_storedPromptRepository.GetAllStoredPrompts().Where(i => i.PromptName.Equals(request.PromptName, StringComparison.InvariantCultureIgnoreCase)).Any())
            {
                // Note the naming requirement for a stored prompt != case sensitive unique, which DB causes if you both lower and upper to test for existing twice. Hence why the DBCall is almost ignored here.
                throw new StoredPromptDataException(S._E("Stored prompt with the name \"" + request.PromptName + "\" already exists."));
            }

            return true;
        }

        public bool ValidateUpdateStoredPromptRequest(UpdateStoredPromptRequest request)
        {
            ValidateStoredPromptRequest(request);

            if (_storedPromptRepository.GetStoredPromptByRecId(request.RecId) == null)
            {
                throw new StoredPromptDataException(S._E("Could not find a stored prompt with the provided Id \"" + request.RecId + "\" to update."));
            }

            // The record being updated is excluded by RecId, so renaming A from "Region" to
            // "REGION" passes, while renaming B to "region" fails while A still holds "Region".
            if (_storedPromptRepository.GetAllStoredPrompts().Where(i => i.PromptName.Equals(request.PromptName, StringComparison.InvariantCultureIgnoreCase) && i.RecId != request.RecId).Any())
            {
                // Note the naming requirement for a stored prompt != case sensitive unique, which DB causes if you both lower and upper to test for existing twice. Hence why the DBCall is almost ignored here.
                throw new StoredPromptDataException(S._E("Stored prompt with the name \"" + request.PromptName + "\" already exists."));
            }

            return true;
        }

        /// <summary>
        /// Shared checks for create and update, thrown at the first failure in the order written,
        /// so a request with both a blank name and a bad type reports only the name.
        /// </summary>
        private void ValidateStoredPromptRequest(IStoredPromptRequest StoredPromptRequest)
        {
            // A name of only whitespace counts as empty; the name itself is not trimmed or
            // otherwise changed here.
            if (string.IsNullOrEmpty(StoredPromptRequest.PromptName?.Trim()))
            {
                throw new StoredPromptDataException(S._E("Name field cannot be empty."));
            }

            if (!StoredPrompt.IsValidType(StoredPromptRequest.PromptType))
            {
                throw new StoredPromptDataException(S._E("Type provided '" + StoredPromptRequest.PromptType + "' is not valid."));
            }

            // Type names are matched with ==, which is ordinal and case-sensitive. A multiline
            // text prompt may not carry a positive FixedLength; zero or a negative value passes.
            if (StoredPromptRequest.PromptType == "Text" && StoredPromptRequest.IsMultiline && StoredPromptRequest.FixedLength > 0)
            {
                throw new StoredPromptDataException(S._E("Character Limit is not allowed for multiline text."));
            }

            // Likewise a currency number may not set a positive DecimalPrecision.
            if (StoredPromptRequest.PromptType == "Number" && StoredPromptRequest.IsCurrency && StoredPromptRequest.DecimalPrecision > 0)
            {
                throw new StoredPromptDataException(S._E("Precision is not allowed for currency value."));
            }

            // An empty or null default skips all remaining type checks, so any type may have no
            // default; the combination rules above still apply.
            if (string.IsNullOrEmpty(StoredPromptRequest.DefaultValue))
            {
                // empty value assignable
                return;
            }

            // Besides checking, this normalises DefaultValue in place through HasValidDateTime, so
            // what gets saved can differ from what the caller sent.
            if (StoredPromptRequest.PromptType == "Date/Time" && !HasValidDateTime(StoredPromptRequest))
            {
                throw new StoredPromptDataException(S._E("Default value provided is not a valid date time."));
            }

            // bool.TryParse accepts only true or false, ignoring case and surrounding whitespace;
            // values such as "1" or "yes" are rejected.
            if (StoredPromptRequest.PromptType == "Boolean" && !bool.TryParse(StoredPromptRequest.DefaultValue, out bool parsedBoolValue))
            {
                throw new StoredPromptDataException(S._E("Default value provided is not valid Boolean."));
            }

            if (StoredPromptRequest.PromptType == "Number")
            {
                // decimal.TryParse without a provider uses the current thread culture, so the
                // accepted decimal separator follows that culture, unlike the fixed en-US date
                // parse.
                if (!decimal.TryParse(StoredPromptRequest.DefaultValue, out decimal parsedDecimalValue))
                {
                    throw new StoredPromptDataException(S._E("Default value  provided is not valid Number."));
                }
            }
        }

        /// <summary>
        /// Parses DefaultValue with en-US rules, where month comes before day, and on success
        /// overwrites it in the sortable 24-hour form yyyy-MM-dd HH:mm:ss, so a 2 PM time is stored
        /// as 14:00:00. On failure the value is left unchanged and false is returned.
        /// </summary>
        private bool HasValidDateTime(IStoredPromptRequest StoredPromptRequest)
        {
            CultureInfo provider = CultureInfo.CreateSpecificCulture("en-US");
            DateTimeStyles style = DateTimeStyles.None;

            if (DateTime.TryParse(StoredPromptRequest.DefaultValue, provider, style, out DateTime parsedDatetime))
            {
                StoredPromptRequest.DefaultValue = parsedDatetime.ToString("yyyy-MM-dd HH:mm:ss");
                return true;
            }

            return false;
        }
    }
}
