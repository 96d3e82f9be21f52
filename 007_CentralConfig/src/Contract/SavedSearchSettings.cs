/*
 * Serializable switch for custom saved search plus a maximum record count.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class SavedSearchSettings
	{
		public bool IsEnabledCustomSavedSearch { get; set; }

		public int MaxRecordCount { get; set; }
	}
}
