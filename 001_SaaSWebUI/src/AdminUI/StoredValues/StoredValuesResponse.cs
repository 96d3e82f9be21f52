/*
 * Response objects for stored value operations. Each carries an Ok flag and a Message. Depending
 * on the operation, it also carries error detail, one value, a list of values, or the ids that
 * were saved.
 */
using System.Collections.Generic;
using DataLayer.StoredValues.Definition;

namespace SaaS.WebUI.AdminUI.StoredValues
{
	public class DeleteStoredValueResponse
	{
		public bool Ok { get; set; }

		public string Message { get; set; }

		public string DetailedMessage { get; set; }
	}

	public class GetStoredValueResponse
	{
		public bool Ok { get; set; }
		
		public string Message { get; set; }

		public IStoredValue StoredValue { get; set; }
	}

	public class GetStoredValuesResponse
	{
		public bool Ok;
		
		public string Message;

		public IList<StoredValue> StoredValues;
	}

	public class SaveStoredValuesResponse
	{
		public bool Ok;

		public string Message;

		/// <summary>
		/// Starts as an empty list, so a caller can add saved ids without first checking for null.
		/// </summary>
		public IList<string> StoredValuesIds = new List<string>();
	}
}
