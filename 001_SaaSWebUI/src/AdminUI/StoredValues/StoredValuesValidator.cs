/*
 * Validates stored value requests, throwing StoredValueDataException on the first problem instead
 * of returning false. ValidateUniqueNames checks a batch for names that differ only by case.
 * ValidateRequest dispatches to the create or update checks, which share per-field type checks and
 * then compare against the repository: a create must not reuse a RecId or name, and an update must
 * target an existing record and not take another's name. Type checks parse Value as JSON, XML,
 * date, boolean or number, and a valid date is rewritten in place on the request.
 */
using System;
using System.Linq;
using SaaS.Shared;

using DataLayer.StoredValues;
using System.Collections.Generic;
using DataLayer.StoredValues.Requests;
using DataLayer.StoredValues.Definition;

using System.Xml.Linq;
using System.Globalization;
using JsonReadWrite;

namespace SaaS.WebUI.AdminUI.StoredValues
{
    public class StoredValuesValidator : IStoredValuesValidator
    {
        private IStoredValuesRepository _storedValuesRepository;

        public StoredValuesValidator(IStoredValuesRepository storedValuesRepository)
        {
            _storedValuesRepository = storedValuesRepository;
        }

        /// <summary>
        /// Groups names by their lowercase form and reports every group with more than one member;
        /// Rate, rate and Tax throw with "(rate)", since the listed key is lowercased rather than
        /// as entered. An empty sequence passes.
        /// </summary>
        public bool ValidateUniqueNames(IEnumerable<string> storedValueNames)
        {
            IEnumerable<string> duplicateValues = storedValueNames
                .GroupBy(x => x.ToLower())
                .Where(g => g.Count() > 1)
                .Select(g => g.Key);

            if (duplicateValues.Any())
            {
                string values = string.Join(", ", duplicateValues);
                throw new StoredValueDataException(S._E("Stored values must have unique names: (" + values + ")"));
            }

            return true;
        }

        /// <summary>
        /// Returns false only for a request that is neither a create nor an update, including null;
        /// otherwise it returns true or throws.
        /// </summary>
        public bool ValidateRequest(IStoredValueRequest request)
        {
            if (request is CreateStoredValueRequest createStoredValueRequest)
            {
                return ValidateCreateStoredValueRequest(createStoredValueRequest);

            }
            else if (request is UpdateStoredValueRequest updateStoredValueRequest)
            {
                return ValidateUpdateStoredValueRequest(updateStoredValueRequest);
            }

            return false;
        }

        public bool ValidateCreateStoredValueRequest(CreateStoredValueRequest request)
        {
            ValidateStoredValueRequest(request);

            // A create may bring its own RecId; only then must that id be unused.
            if (request.RecId != null && _storedValuesRepository.GetStoredValueByRecId(request.RecId) != null)
            {
                throw new StoredValueDataException(S._E("Stored value with the provided Id '" + request.RecId + "' already exists on the target system. "));
            }

            // Loads every stored value and compares names ignoring case, so "Rate" is rejected
            // when "RATE" exists.
            if (_storedValuesRepository.GetAllStoredValues().Where(i => i.Name.Equals(request.Name, StringComparison.InvariantCultureIgnoreCase)).Any())
            {
                // Note the naming requirement for a stored value != case sensitive unique, which DB causes if you both lower and upper to test for existing twice. Hence why the DBCall is almost ignored here.
                throw new StoredValueDataException(S._E("Stored value with the name " + request.Name + " already exists."));
            }

            return true;
        }

        public bool ValidateUpdateStoredValueRequest(UpdateStoredValueRequest request)
        {
            ValidateStoredValueRequest(request);

            if (_storedValuesRepository.GetStoredValueByRecId(request.RecId) == null)
            {
                throw new StoredValueDataException(S._E("Could not find a stored value with the provided Id '" + request.RecId + "' to update."));
            }

            // Excluding the record's own RecId lets an update keep its name or change only its
            // case.
            if (_storedValuesRepository.GetAllStoredValues().Where(i => i.Name.Equals(request.Name, StringComparison.InvariantCultureIgnoreCase) && i.RecId != request.RecId).Any())
            {
                // Note the naming requirement for a stored value != case sensitive unique, which DB causes if you both lower and upper to test for existing twice. Hence why the DBCall is almost ignored here.
                throw new StoredValueDataException(S._E("Stored value with the name " + request.Name + " already exists."));
            }

            return true;
        }

        /// <summary>
        /// Checks run in the order written and stop at the first failure.
        /// </summary>
        private void ValidateStoredValueRequest(IStoredValueRequest storedValueRequest)
        {
            if (string.IsNullOrEmpty(storedValueRequest.Name?.Trim()))
            {
                throw new StoredValueDataException(S._E("Name field cannot be empty."));
            }

            if (!StoredValue.IsValidType(storedValueRequest.Type))
            {
                throw new StoredValueDataException(S._E("Type provided '" + storedValueRequest.Type + "' is not valid."));
            }

            // Text, JSON and XML values may be null or empty, while every other type needs a
            // value. Types are matched with ordinal, case-sensitive ==.
            if (string.IsNullOrEmpty(storedValueRequest.Value) && storedValueRequest.Type != "Text" && storedValueRequest.Type != "JSON" && storedValueRequest.Type != "XML")
            {
                throw new StoredValueDataException(S._E("Null value is not permitted for type '" + storedValueRequest.Type + "'"));
            }

            // The JSON and XML helpers treat empty as valid, consistent with the rule above that
            // lets those types be empty.
            if (storedValueRequest.Type == "JSON" && !IsValidJSON(storedValueRequest.Value))
            {
                throw new StoredValueDataException(S._E("Value provided is not valid JSON. "));
            }

            if (storedValueRequest.Type == "XML" && !IsValidXML(storedValueRequest.Value))
            {
                throw new StoredValueDataException(S._E("Value provided is not valid XML. "));
            }

            // Passing this check also rewrites Value in place through HasValidDateTime.
            if (storedValueRequest.Type == "Date/Time" && !HasValidDateTime(storedValueRequest))
            {
                throw new StoredValueDataException(S._E("Value provided is not a valid date time. "));
            }

            if (storedValueRequest.Type == "Boolean" && !bool.TryParse(storedValueRequest.Value, out bool parsedBoolValue))
            {
                throw new StoredValueDataException(S._E("Value provided is not valid Boolean."));
            }

            // decimal.TryParse without a provider follows the current thread culture for
            // separators, unlike the fixed en-US date parse.
            if (storedValueRequest.Type == "Number" && !decimal.TryParse(storedValueRequest.Value, out decimal parsedDecimalValue))
            {
                throw new StoredValueDataException(S._E("Value provided is not valid Number."));
            }
        }

        /// <summary>
        /// Valid when JObjectCustomWrapper.Parse does not throw; any exception counts as invalid.
        /// </summary>
        private bool IsValidJSON(string json)
        {
            if (string.IsNullOrEmpty(json))
                return true;

            try
            {
                JObjectCustomWrapper.Parse(json);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Valid when XDocument.Parse succeeds, so the text must be a well-formed document with a
        /// single root; two top-level elements fail.
        /// </summary>
        private bool IsValidXML(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return true;

            try
            {
                XDocument.Parse(xml);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses Value with en-US rules, month before day, and on success replaces it with
        /// yyyy-MM-dd HH:mm:ss, so a 2 PM time becomes 14:00:00. On failure the value stays
        /// unchanged.
        /// </summary>
        private bool HasValidDateTime(IStoredValueRequest storedValueRequest)
        {
            CultureInfo provider = CultureInfo.CreateSpecificCulture("en-US");
            DateTimeStyles style = DateTimeStyles.None;

            if (DateTime.TryParse(storedValueRequest.Value, provider, style, out DateTime parsedDatetime))
            {
                storedValueRequest.Value = (parsedDatetime).ToString("yyyy-MM-dd HH:mm:ss");
                return true;
            }

            return false;
        }
    }
}
