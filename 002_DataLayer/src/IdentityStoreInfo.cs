/*
 * Serializable description of an identity store: whether it exists, the table references and names
 * of the identity and contact stores, and the field names for the password, disabled, internal and
 * external flags, lock type and date, login attempt count, and login ID.
 */
using System;

namespace DataLayer
{
	[Serializable]
	public class IdentityStoreInfo
	{
		public bool StoreExists { get; set; }
		public string IdentityStoreTableRef { get; set; }
		public string IdentityStoreTableName { get; set; }
		public string ContactStoreTableRef { get; set; }
		public string ContactStoreTableName { get; set; }
		public string PasswordFieldName { get; set; }
		public string IsDisabledFieldName { get; set; }
		public string IsInternalFieldName { get; set; }
		public string IsExternalFieldName { get; set; }
		public string LockTypeFieldName { get; set; }
		public string LockDateFieldName { get; set; }
		public string LoginAttemptCountFieldName { get; set; }
		public string LoginIdFieldName { get; set; }
	}
}
