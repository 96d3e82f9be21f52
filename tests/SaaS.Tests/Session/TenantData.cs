/*
 * Helpers that write test rows into the localhost tenant database. Tenant builds connection
 * parameters from the tenant record that ConfigServiceStandIn returns. Replace opens one
 * connection, deletes any row with the given RecId and inserts a new row with that RecId and the
 * given fields. AddUser uses Replace to write an enabled, internally authenticated Profile with a
 * salted SHA-512 password.
 */
using CentralConfig.StandIn;
using DataLayer;

namespace SaaS.Tests.Session
{
	// rows that the session tests add to the seeded tenant database (their own users, so the seeded ones stay as they are)
	internal static class TenantData
	{
		public const string ActiveStatus = "1CE29BA6EB3A4D860170D7E7D5344294";

		public static ConnectionParams Tenant()
		{
			var tenant = ConfigServiceStandIn.Instance.GetTenantRecord("localhost");
			// The false argument leaves the server time zone off, and localhost is the tenant id.
			return new ConnectionParams(tenant.ProviderName, tenant.DBConnectionString, false, "localhost");
		}

		public static void Replace(string table, string recId, params (string Field, object Value)[] values)
		{
			using (var connection = new Connection(Tenant()))
			{
				using (var delete = new Delete(table) { Connection = connection })
				{
					delete.AddWhere(r => r.tf["RecId"] == recId);
					delete.Execute();
				}

				using (var insert = new Insert(table) { Connection = connection })
				{
					insert.SetValue("RecId", recId);
					foreach (var value in values)
					{
						insert.SetValue(value.Field, value.Value);
					}
					insert.Execute();
				}
			}
		}

		public static void AddUser(string recId, string login, string password)
		{
			Replace("Profile", recId, ("LoginID", login), ("IsInternalAuth", true), ("Disabled", false), ("Status_Valid", ActiveStatus),
				("InternalAuthPasswd", PasswordField.CreateSaltedPassword(PasswordHashAlgorithm.SHA512, password)));
		}
	}
}
