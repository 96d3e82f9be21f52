/*
 * Collects save errors of two kinds, data conflicts and validation failures, each at object or
 * field level. Field conflicts carry the old, new and current values side by side.
 */
using System;

namespace DataLayer
{
	public interface ISaveResponse
	{
		void AddDataConflictObjectError(String objectId, String objectType, String message);
		void AddDataConflictFieldError(String objectId, String objectType, String fieldDataIndex, String fieldLabel, Object fieldOldValue, Object fieldNewValue, Object fieldCurrentValue);
		void AddValidationObjectError(String objectId, String objectType, String message);
		void AddValidationFieldError(String objectId, String objectType, String message, String fieldDataIndex, String fieldLabel);
	}
}
