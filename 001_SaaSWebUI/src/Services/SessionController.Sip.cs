/*
 * Finds the SIP user name of the signed-in user from the SIPUserName field of the current user's
 * record. It falls back to the login id when the user table is unknown or lacks that field, when
 * no record has the current user's RecId, or when the stored value is empty.
 */
using System;
using DataLayer;
using DataLayer.Security;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.Services
{
	public static partial class SessionController
	{
		private const string SipUserNameField = "SIPUserName";

		public static string GetSipUserName(ISessionContext context)
		{
			ITableMetaData userTable = Authorization.GetCurrentUserTable(context);
			if (userTable == null || !userTable.Fields.ContainsKey(SipUserNameField))
			{
				return context.LoginID();
			}

			string userRecId = ExpressionFunction.GetCurrentUserRecId(context);
			using (var connection = new Connection(context))
			{
				var query = new ObjectQuery(context, false) { Connection = connection };
				var table = query.AddTable(userTable.TableRef);
				query.AddFields(table.TableKey, "RecId", SipUserNameField);
				query.AddWhere(r => r.of[table.TableKey, "RecId"] == (DataValue)userRecId);
				// Only the first record counts; the loop returns from inside.
				foreach (Record r in query)
				{
					var sip = r.of[table.TableKey, SipUserNameField].GetString();
					return string.IsNullOrEmpty(sip) ? context.LoginID() : sip;
				}
			}

			return context.LoginID();
		}
	}
}
