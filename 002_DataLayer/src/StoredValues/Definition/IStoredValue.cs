/*
 * Shape of a stored value: its name, value, type, description, audit stamps, and flags for
 * user-specific and session-persistent.
 */
using System;

namespace DataLayer.StoredValues.Definition
{
	public interface IStoredValue
	{
		string RecId { get; set; }

		string Name { get; set; }

		string Value { get; set; }

		string Type { get; set; }

		string Description { get; set; }

		DateTime LastModDateTime { get; set; }

		DateTime CreatedDateTime { get; set; }

		string CreatedBy { get; set; }

		string LastModBy { get; set; }

		bool UserSpecific { get; set; }

		bool SessionPersistent { get; set; }
	}
}
