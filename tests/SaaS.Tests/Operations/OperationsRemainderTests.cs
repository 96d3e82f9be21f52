using System.Linq;
using DataLayer;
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
	}
}
