using System.Linq;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.Tests.Admin;
using Xunit;

namespace SaaS.Tests.Operations
{
	// Jobs of the operations issue that rest on the data layer over the tenant database
	public class OperationsRemainderTests
	{
		[Fact]
		public void AFailedReadInATransactionIsReportedAndTheTransactionReadsOn()
		{
			// a read's SQL error looks up its text (sys.messages) in the same transaction, and the transaction goes on, as in SQL Server
			using (var connection = new Connection(AdminSession.Admin()))
			{
				var transaction = connection.StartTransaction();
				using (var bad = new Query { Connection = connection })
				{
					bad.AddTable("Incident");
					bad.AddFields("NoSuchColumn");
					Assert.Throws<SaaSDbException>(() => bad.ToList());
				}

				using (var query = new Query { Connection = connection })
				{
					query.AddTable("Incident");
					query.AddFields("RecId");
					Assert.NotEmpty(query.ToList());
				}
				transaction.Commit();
			}
		}

		[Fact]
		public void CiMembersGetTheBaseFieldsTheyLackAndTheirCommonFieldsArePromoted()
		{
			var session = AdminSession.Admin();
			var service = Meta.Writable.Get<TableMetaData>("CI#Service", session);
			var model = service.Fields["Model"];
			service.Fields.Remove("Model");
			Meta.Writable.Update(service, session);
			foreach (var member in new[] { "CI#Computer", "CI#Service" })
			{
				var table = Meta.Writable.Get<TableMetaData>(member, session);
				var rack = (FieldMetaData)model.Clone();
				rack.FieldName = rack.DesignerName = rack.DisplayName = "OpsRack";
				table.Fields["OpsRack"] = rack;
				Meta.Writable.Update(table, session);
			}

			var result = MetadataPatch.ApplyCommandPatch(new XElement("Command", new XElement("Statements", "Sync_CI_Fields \"CI#\"\nPromote_CI_Fields")), session, true, out _);

			Assert.Empty(result.Errors);
			Assert.Equal(new[] { "Field Model added to CI#Service", "Field OpsRack added to CI#" }, result.Warnings.ToArray());
			Assert.True(Meta.Writable.Get<TableMetaData>("CI#Service", session).Fields.ContainsKey("Model"));
			foreach (var tableRef in new[] { "CI#", "CI#Computer", "CI#Service" })
			{
				var table = Meta.Writable.Get<TableMetaData>(tableRef, session);
				Assert.True(table.Fields.Remove("OpsRack"));
				Meta.Writable.Update(table, session);
			}
		}
	}
}
