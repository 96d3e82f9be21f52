/*
 * Stored value operations: saving from lists of create and update requests passed together,
 * fetching one by record id, listing all, and deleting one.
 */
using System.Collections.Generic;
using DataLayer.StoredValues.Requests;

namespace SaaS.WebUI.AdminUI.StoredValues
{
    public interface IStoredValuesController
    {
        SaveStoredValuesResponse SaveStoredValues(List<CreateStoredValueRequest> createStoredValueRequests, List<UpdateStoredValueRequest> updateStoredValueRequests);

        GetStoredValueResponse GetStoredValueById(string recId);

        GetStoredValuesResponse ListStoredValues();

        DeleteStoredValueResponse DeleteStoredValue(DeleteStoredValueRequest deleteStoredValuesRequest);
    }
}
