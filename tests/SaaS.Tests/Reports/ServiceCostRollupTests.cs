/*
 * Seeds ITFM service subscriptions and cost transactions under ids unique to the test instance,
 * runs ItfmCostController.CalculateServiceRollup and reads the transactions back per service. A
 * supporting service's costs are expected to reach the consuming service scaled by its
 * RollupAllocation, with the source rows flagged as rolled up. When two services subscribe to each
 * other, the calculation is expected to return false and leave the costs in place. Subscribe and
 * Cost write rows, Transactions reads them, and Remove deletes both kinds by ServiceLink_RecID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.ObjectWorkspace;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class ServiceCostRollupTests
	{
		private readonly SeedSession _session = new SeedSession("Admin", "Admin");
		/// <summary>
		/// Ten uppercase hex digits. xUnit builds a new instance for each test, so each test's rows
		/// stay apart from those of other tests and runs.
		/// </summary>
		private readonly string _run = Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();

		/// <summary>
		/// The name plus the run is padded with '0' to 32 characters: "Mail" plus 10 digits is 14
		/// characters followed by 18 zeros. PadRight never truncates, so a name longer than 22
		/// characters gives a longer id.
		/// </summary>
		private string Id(string name) => (name + _run).PadRight(32, '0');

		private void Subscribe(string consumer, string supporting, int allocation)
		{
			using (var connection = new Connection(_session))
			using (var insert = new Insert("Frs_ITFM_Recurring_Service_Subscription") { Connection = connection })
			{
				// The subscription's RecId joins both service names, so one consumer can have one
				// row for each supporting service.
				insert.SetValue("RecId", Id("S" + consumer + supporting));
				insert.SetValue("ServiceLink_RecID", Id(consumer));
				insert.SetValue("ServiceName", consumer + _run);
				insert.SetValue("SupportingServiceLink_RecID", Id(supporting));
				insert.SetValue("SupportingServiceName", supporting + _run);
				insert.SetValue("RollupAllocation", allocation);
				insert.Execute();
			}
		}

		private void Cost(string service, int id, decimal cost)
		{
			using (var connection = new Connection(_session))
			using (var insert = new Insert("Frs_ITFM_Transaction") { Connection = connection })
			{
				// The TransactionID is part of the RecId, so two costs of one service need
				// different ids.
				insert.SetValue("RecId", Id("T" + service + id));
				insert.SetValue("ServiceLink_RecID", Id(service));
				insert.SetValue("ServiceName", service + _run);
				insert.SetValue("TransactionID", id);
				insert.SetValue("Cost", cost);
				insert.SetValue("CreatedDateTime", new DateTime(2026, 3, 10));
				// Both flags start false. The first test expects the rollup to turn IsRolledup
				// true on these rows.
				insert.SetValue("IsRollupTransaction", false);
				insert.SetValue("IsRolledup", false);
				insert.Execute();
			}
		}

		private List<Tuple<string, decimal, bool>> Transactions(string service)
		{
			using (var connection = new Connection(_session))
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("Frs_ITFM_Transaction");
				query.AddFields("ServiceName", "Cost", "IsRolledup");
				string id = Id(service);
				query.AddWhere(r => r.tf["ServiceLink_RecID"] == id);
				// A missing cost reads as 0 and a missing flag as false.
				return query.Select(r => Tuple.Create(r.tf["ServiceName"].GetString(), r.tf["Cost"].FetchDecimal() ?? 0m, r.tf["IsRolledup"].FetchBool() ?? false)).ToList();
			}
		}

		private void Remove(params string[] services)
		{
			using (var connection = new Connection(_session))
			{
				// Transactions are deleted before subscriptions, for each service named.
				foreach (var table in new[] { "Frs_ITFM_Transaction", "Frs_ITFM_Recurring_Service_Subscription" })
				foreach (var service in services)
				{
					string id = Id(service);
					using (var delete = new Delete(table) { Connection = connection })
					{
						// This matches on ServiceLink_RecID only, so a subscription is removed
						// under its consumer's name. Remove("Web", "Db") still reaches both rows
						// of the circle, because each service is the consumer of one of them.
						delete.AddWhere(r => r.tf["ServiceLink_RecID"] == id);
						delete.Execute();
					}
				}
			}
		}

		[Fact]
		public void TheSupportingServicesCostsRollUpIntoTheConsumerByItsShare()
		{
			Subscribe("Mail", "Storage", 50);
			Cost("Storage", 1, 100m);
			Cost("Storage", 2, 40m);

			Assert.True(ItfmCostController.CalculateServiceRollup(_session));

			var rollup = Transactions("Mail").Single();
			Assert.Equal("Storage" + _run, rollup.Item1);
			// The expected value is the allocation times the costs: 50% of 100 + 40 = 140 is 70.
			// It is summed into one transaction on Mail that names Storage as its service.
			Assert.Equal(70m, rollup.Item2);
			Assert.All(Transactions("Storage"), t => Assert.True(t.Item3));
		}

		[Fact]
		public void ServicesThatSubscribeToEachOtherAreNotRolledUp()
		{
			try
			{
				Subscribe("Web", "Db", 100);
				Subscribe("Db", "Web", 100);
				Cost("Db", 1, 10m);

				// Web and Db each support the other at 100%, so the calculation reports failure.
				// The assertions below expect Db's cost to stay unrolled and Web to get no
				// transaction.
				Assert.False(ItfmCostController.CalculateServiceRollup(_session));
				Assert.False(Transactions("Db").Single().Item3);
				Assert.Empty(Transactions("Web"));
			}
			finally
			{
				Remove("Web", "Db");
			}
		}
	}
}
