/*
 * Reads stored values by name or RecId, or lists them all. It inserts one or many, updates,
 * deletes, and sets a value directly by RecId.
 */
using System.Collections.Generic;
using DataLayer.StoredValues.Definition;
using DataLayer.StoredValues.Requests;

namespace DataLayer.StoredValues
{
	public interface IStoredValuesRepository
	{
		StoredValue GetStoredValueByName(string name);

		StoredValue GetStoredValueByRecId(string id);

		List<StoredValue> GetAllStoredValues();

		List<string> GetAllStoredValueNames();

		string InsertStoredValue(CreateStoredValueRequest createStoredValueRequest);

		/// <summary>
		/// Returns one string per request in the list.
		/// </summary>
		IList<string> BulkInsertStoredValues(IList<CreateStoredValueRequest> createStoredValueRequests);

		string UpdateStoredValue(UpdateStoredValueRequest updateStoredValueRequest);

		void DeleteStoredValue(string id);

		void ExecuteUpdateStoredValue(string storedValueRecId, string value);

		StoredValue TryGetUserSpecificValue(string storedValueRecId);
	}
}
