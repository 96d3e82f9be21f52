/*
 * Serializable field description: name, display name and data type, all strings.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class FieldConfigModel
	{
		public string FieldName { get; set; }

		public string DisplayName { get; set; }

		public string DataType { get; set; }
	}
}
