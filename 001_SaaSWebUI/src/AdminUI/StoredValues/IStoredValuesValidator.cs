/*
 * Boolean checks for stored values: that a set of names is unique, and that a generic, create or
 * update request is valid.
 */
using System.Collections.Generic;
using DataLayer.StoredValues.Requests;

namespace SaaS.WebUI.AdminUI.StoredValues
{
    public interface IStoredValuesValidator
    {
        bool ValidateUniqueNames(IEnumerable<string> storedValueNames);

        bool ValidateRequest(IStoredValueRequest request);

        bool ValidateCreateStoredValueRequest(CreateStoredValueRequest request);

        bool ValidateUpdateStoredValueRequest(UpdateStoredValueRequest request);
    }
}
