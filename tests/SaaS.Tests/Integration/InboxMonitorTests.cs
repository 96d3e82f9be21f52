/*
 * Writes a mailbox and its monitor items straight into the tenant tables, then has
 * InboxMonitorItemController turn them into an integration connection. The connection's XSLT and
 * Version are read back by CommonLink_RecID, which holds the mailbox's RecId. Insert and Read are
 * untyped helpers over the data layer. Integration pairs the Version with the XSLT, so a rebuild
 * can be seen raising the version.
 */
using System;
using System.Linq;
using DataLayer;
using SaaS.Tests.Records;
using SaaS.WebUI.Services.Controllers;
using Xunit;

namespace SaaS.Tests.Integration
{
	/// <summary>InboxMonitorItemService.asmx/BuildXSLForAssociatedMonitorItems over a mailbox's monitor items.</summary>
	public class InboxMonitorTests
	{
		[Fact]
		public void AMailboxsItemsBecomeItsIntegrationXslAndARebuildUpdatesIt()
		{
			var session = RecordSession.Admin();
			// The mailbox's RecId also supplies the six-character tag in its name.
			string mailbox = ODB.NewGuid(), tag = mailbox.Substring(0, 6);
			using (var connection = new Connection(session))
			{
				Insert(connection, "TenantEmailMailbox", "RecId", mailbox, "Name", "Inbox " + tag);
				Insert(connection, "TenantEmailMonitorItem", "RecId", ODB.NewGuid(), "ParentTenantMailboxID_RecID", mailbox, "MonitorItemName", "Password reset", "ExecutionOrder", (short)2,
					"UseActionCondition1", true, "ActionCondition1EmailProperty", "Subject", "ActionCondition1Operator", "Contains", "ActionCondition1Criteria", "password");
				string printers = ODB.NewGuid();
				// Inserted second but given ExecutionOrder 1, so its actions must come first in
				// the XSL: the order follows ExecutionOrder, not insertion.
				Insert(connection, "TenantEmailMonitorItem", "RecId", printers, "ParentTenantMailboxID_RecID", mailbox, "MonitorItemName", "Printer faults", "ExecutionOrder", (short)1,
					"UseActionCondition1", true, "ActionCondition1EmailProperty", "From", "ActionCondition1Operator", "EndsWith", "ActionCondition1Criteria", "@printers.local");

				new InboxMonitorItemController(connection).BuildXSLForAssociatedMonitorItems(mailbox);

				var first = Integration(connection, mailbox);
				// The first build writes version 1, and the rebuild below raises it to 2.
				Assert.Equal(1, first.Item1);
				Assert.True(first.Item2.IndexOf("Actions-Printer-faults") < first.Item2.IndexOf("Actions-Password-reset"));
				Assert.Contains("contains($Email-Subject, 'password')", first.Item2);
				// The build also copies the mailbox's name into its IntegrationName.
				Assert.Equal("Inbox " + tag, Read(connection, "TenantEmailMailbox", "RecID", mailbox, "IntegrationName"));

				using (var delete = new Delete("TenantEmailMonitorItem") { Connection = connection })
				{
					delete.AddWhere(r => r.tf["RecId"] == printers);
					delete.Execute();
				}
				// The rebuild replaces the whole XSLT, so the deleted printer item leaves no trace
				// in it.
				new InboxMonitorItemController(connection).BuildXSLForAssociatedMonitorItems(mailbox);

				var second = Integration(connection, mailbox);
				Assert.Equal(2, second.Item1);
				Assert.DoesNotContain("Printer", second.Item2);
				Assert.Contains("Actions-Password-reset", second.Item2);
			}
		}

		[Fact]
		public void AnUnknownMailboxBuildsNoIntegration()
		{
			using (var connection = new Connection(RecordSession.Admin()))
			{
				// Any exception type is accepted. The next line checks that no integration row was
				// written for the unknown id.
				Assert.ThrowsAny<Exception>(() => new InboxMonitorItemController(connection).BuildXSLForAssociatedMonitorItems("NOSUCHMAILBOX"));
				Assert.Null(Read(connection, "Frs_def_integration_connection", "CommonLink_RecID", "NOSUCHMAILBOX", "RecId"));
			}
		}

		private static void Insert(Connection connection, string table, params object[] values)
		{
			using (var insert = new Insert(table) { Connection = connection })
			{
				// values must come as name, value pairs, with each name a string.
				for (int i = 0; i < values.Length; i += 2)
					insert.SetValue((string)values[i], values[i + 1]);
				// Both timestamps are added to every inserted row after the given pairs.
				insert.SetValue("CreatedDateTime", DateTime.UtcNow);
				insert.SetValue("LastModDateTime", DateTime.UtcNow);
				insert.Execute();
			}
		}

		private static string Read(Connection connection, string table, string keyField, string key, string field)
		{
			using (var query = new Query((ObjectTableMap)null) { Connection = connection })
			{
				query.AddTable(table);
				query.AddFields(field);
				query.AddWhere(r => r.tf[keyField] == (DataValue)key);
				// SingleOrDefault gives null when no row matches, which the unknown-mailbox check
				// relies on. More than one match throws.
				return query.Select(r => Convert.ToString(r.tf[field].GetValue())).SingleOrDefault();
			}
		}

		private static Tuple<int, string> Integration(Connection connection, string mailbox)
		{
			// int.Parse throws if no integration row exists, because Read then returns null.
			return Tuple.Create(int.Parse(Read(connection, "Frs_def_integration_connection", "CommonLink_RecID", mailbox, "Version")),
				Read(connection, "Frs_def_integration_connection", "CommonLink_RecID", mailbox, "XSLT"));
		}
	}
}
