using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using Xunit;

namespace SaaS.Tests.DataLayer
{
	/// <summary>
	/// The data layer's own queries and commands (T-SQL) run on PostgreSQL through the SQL Server stand-in: paging,
	/// TOP, bracketed aliases, ISNULL, string '+', bit compared with 0/1, table hints, and SQL Server's error numbers.
	/// </summary>
	public class StandInProviderTests : IClassFixture<StandInDatabase>
	{
		/// <summary>
		/// All tests of the class share one fixture instance, but xUnit creates a new test-class
		/// instance, and so runs the constructor, for every test.
		/// </summary>
		private readonly StandInDatabase _db;

		public StandInProviderTests(StandInDatabase db)
		{
			_db = db;
			// Clears the rows a previous test left, so that every test starts from the same five.
			_db.Run("DELETE FROM standin_test_item");
			using (var connection = _db.Open())
			{
				// Seed for i = 1 to 5: RecId R<i>; Subject Printer <i>, except null for R3; Status
				// Closed for even i and Active for odd; IsActive true for odd; CreatedDateTime one
				// day later for each i.
				for (int i = 1; i <= 5; i++)
				{
					using (var insert = new Insert("standin_test_item") { Connection = connection })
					{
						insert.SetValue("RecId", "R" + i);
						insert.SetValue("Subject", i == 3 ? null : "Printer " + i);
						insert.SetValue("Status", i % 2 == 0 ? "Closed" : "Active");
						insert.SetValue("IsActive", i % 2 == 1);
						insert.SetValue("CreatedDateTime", new System.DateTime(2024, 1, i, 10, 0, 0));
						insert.Execute();
					}
				}
			}
		}

		[Fact]
		public void PagingQueryReadsOnePageWithTotalAndSubstitutesNulls()
		{
			using (var connection = _db.Open())
			{
				var query = new Query { Connection = connection };
				query.AddTable(new QuerySyntax.Table("standin_test_item", "E0"));
				query.AddFields("E0.RecId");
				// With avoidNulls set, a null Subject is read as that row's Status instead.
				query.AddSubstitutionField("E0.Subject", "E0.Status", true, avoidNulls: true);
				query.AddOrderBy(r => r.tf["E0.CreatedDateTime"], OrderByDirection.Descending);

				// The arguments act as row offset and page size: offset 1 and size 2 over R5, R4,
				// R3, R2, R1 (newest first) give R4 and R3.
				using (var page = new PagingQuery(query, 1, 2) { Connection = connection })
				{
					// SearchCount is the total number of matching rows, 5, not the page size.
					Assert.Equal(5, page.SearchCount);
					var rows = page.Select(r => r.tf["E0.RecId"].GetString() + "|" + r.tf["E0.Subject"].GetString()).ToList();

					// R3 has no Subject, so its Status, Active, takes its place.
					Assert.Equal(new[] { "R4|Printer 4", "R3|Active" }, rows);
				}
			}
		}

		[Fact]
		public void PagingQueryPastTheLastRowCountsNoRows()
		{
			using (var connection = _db.Open())
			{
				var query = new Query { Connection = connection };
				query.AddTable(new QuerySyntax.Table("standin_test_item", "E0"));
				query.AddFields("E0.RecId");
				query.AddOrderBy(r => r.tf["E0.RecId"]);

				// Offset 10 lies past the 5 rows, so the page is empty and both counts are 0.
				using (var page = new PagingQuery(query, 10, 2) { Connection = connection })
				{
					Assert.Equal(0, page.NumberRows);
					Assert.Equal(0, page.TotalRowsForDisplay);
					Assert.Empty(page.Select(r => r.tf["E0.RecId"].GetString()).ToList());
				}
			}
		}

		[Fact]
		public void NextPageOfTheSameQueryKeepsItsOrderBy()
		{
			var query = new Query();
			query.AddTable(new QuerySyntax.Table("standin_test_item", "E0"));
			query.AddFields("E0.RecId");
			query.AddOrderBy(r => r.tf["E0.RecId"], OrderByDirection.Descending);

			// The same Query serves both pages: offset 0 gives R5 and R4, and offset 2 gives R3
			// and R2.
			using (var first = new PagingQuery(query, 0, 2) { Connection = _db.Open() })
				Assert.Equal(new[] { "R5", "R4" }, first.Select(r => r.tf["E0.RecId"].GetString()).ToList());
			using (var second = new PagingQuery(query, 2, 2) { Connection = _db.Open() })
				Assert.Equal(new[] { "R3", "R2" }, second.Select(r => r.tf["E0.RecId"].GetString()).ToList());
			using (var connection = _db.Open())
			{
				// Run on its own afterwards, the query must still sort descending, so paging
				// leaves its order by unchanged.
				query.Connection = connection;
				Assert.Equal("R5", query.Select(r => r.tf["E0.RecId"].GetString()).First());
			}
		}

		[Fact]
		public void NullsSortFirstAscendingAndLastDescendingAsOnSqlServer()
		{
			using (var connection = _db.Open())
			{
				var descending = new Query { Connection = connection };
				descending.AddTable(new QuerySyntax.Table("standin_test_item", "E0"));
				descending.AddFields("E0.RecId");
				descending.AddOrderBy(r => r.tf["E0.Subject"], OrderByDirection.Descending);
				// Descending, the null Subject of R3 sorts after Printer 5, 4, 2 and 1, as on SQL
				// Server, whereas PostgreSQL by default puts nulls first when sorting descending.
				Assert.Equal(new[] { "R5", "R4", "R2", "R1", "R3" }, descending.Select(r => r.tf["E0.RecId"].GetString()).ToList());

				var ascending = new Query { Connection = connection };
				ascending.AddTable(new QuerySyntax.Table("standin_test_item", "E0"));
				ascending.AddFields("E0.RecId");
				ascending.AddOrderBy(r => r.tf["E0.Subject"]);
				// Ascending, the null sorts first, so the first page of two is R3, then R1.
				using (var page = new PagingQuery(ascending, 0, 2) { Connection = connection })
					Assert.Equal(new[] { "R3", "R1" }, page.Select(r => r.tf["E0.RecId"].GetString()).ToList());
			}
		}

		[Fact]
		public void PagedGroupedQueryKeepsOnlyTheGroupsThatItsHavingSelects()
		{
			using (var connection = _db.Open())
			{
				var query = new Query { Connection = connection };
				query.AddTable(new QuerySyntax.Table("standin_test_item", "E0"));
				query.AddFields("E0.Status");
				query.AddField("Items", r => r.tf["E0.RecId"].Count());
				// The groups are Active with R1, R3 and R5 (3 rows) and Closed with R2 and R4 (2
				// rows); having count > 2 keeps only Active.
				query.AddGroupBy(r => r.tf["E0.Status"]);
				query.AddHaving(r => r.tf["E0.RecId"].Count() > 2);
				query.AddOrderBy(r => r.tf["E0.Status"]);

				using (var page = new PagingQuery(query, 0, 10) { Connection = connection })
					Assert.Equal(new[] { "Active|3" }, page.Select(r => r.tf["E0.Status"].GetString() + "|" + r.tf["Items"].GetString()).ToList());
			}
		}

		[Fact]
		public void DashboardQueryOfAGroupedQueryKeepsOnlyTheGroupsThatItsHavingSelects()
		{
			using (var connection = _db.Open())
			{
				// The same grouped query, run through DashboardQuery with Top set, must also
				// return only the Active group.
				var query = new Query { Connection = connection, Top = 10 };
				query.AddTable(new QuerySyntax.Table("standin_test_item", "E0"));
				query.AddFields("E0.Status");
				query.AddField("Items", r => r.tf["E0.RecId"].Count());
				query.AddGroupBy(r => r.tf["E0.Status"]);
				query.AddHaving(r => r.tf["E0.RecId"].Count() > 2);
				query.AddOrderBy(r => r.tf["E0.Status"]);

				using (var dashboard = new DashboardQuery(query) { Connection = connection })
					Assert.Equal(new[] { "Active|3" }, dashboard.Select(r => r.tf["E0.Status"].GetString() + "|" + r.tf["Items"].GetString()).ToList());
			}
		}

		[Fact]
		public void TopQueryWithHintConcatenationAndBitCondition()
		{
			// Combines Top 1, a NoLock table hint, a label built with string +, and a boolean
			// column compared with true.
			using (var connection = _db.Open())
			using (var query = new Query { Connection = connection, Top = 1, Lock = QuerySyntax.LockType.NoLock })
			{
				query.AddTable(new QuerySyntax.Table("standin_test_item", "E0"));
				query.AddField("Label", r => r.tf["E0.Status"] + " / " + r.tf["E0.RecId"]);
				// "ACTIVE" matches Active because status is citext. The rows that pass both
				// conditions are R1, R3 and R5, and Top 1 by RecId descending keeps R5.
				query.AddWhere(r => r.tf["E0.IsActive"] == true && r.tf["E0.Status"] == "ACTIVE");
				query.AddOrderBy(r => r.tf["E0.RecId"], OrderByDirection.Descending);

				var labels = new List<string>();
				foreach (var r in query)
					labels.Add(r.tf["Label"].GetString());

				Assert.Equal(new[] { "Active / R5" }, labels);
			}
		}

		[Fact]
		public void QueryRunsWhileAnotherReaderOfTheConnectionIsOpen()
		{
			// The outer query's reader stays open while each inner query runs on the same
			// connection.
			using (var connection = _db.Open())
			using (var outer = new Query { Connection = connection })
			{
				outer.AddTable("standin_test_item");
				outer.AddField("RecId");
				outer.AddOrderBy(r => r.tf["RecId"], OrderByDirection.Ascending);

				var pairs = new List<string>();
				foreach (var r in outer)
				{
					string recId = r.tf["RecId"].GetString();
					using (var inner = new Query { Connection = connection })
					{
						inner.AddTable("standin_test_item");
						inner.AddField("Status");
						inner.AddWhere(x => x.tf["RecId"] == recId);
						pairs.Add(recId + "=" + inner.Select(x => x.tf["Status"].GetString()).Single());
					}
				}

				Assert.Equal(new[] { "R1=Active", "R2=Closed", "R3=Active", "R4=Closed", "R5=Active" }, pairs);
			}
		}

		[Fact]
		public void DuplicatePrimaryKeyIsAConstraintViolationAndTheTransactionGoesOn()
		{
			using (var connection = _db.Open())
			{
				var transaction = connection.StartTransaction();
				// "r1" clashes with the seeded R1 because the citext primary key compares without
				// case.
				var duplicate = new Insert("standin_test_item") { Connection = connection, IsCallerHandlingSqlConstraintExceptions = true };
				duplicate.SetValue("RecId", "r1");

				// An error in a PostgreSQL transaction normally aborts the whole transaction, but
				// the insert and the commit that follow here must still succeed.
				Assert.Throws<ConstraintViolationException>(() => duplicate.Execute());

				var insert = new Insert("standin_test_item") { Connection = connection };
				insert.SetValue("RecId", "R9");
				insert.SetValue("Subject", "Printer 9");
				insert.Execute();
				transaction.Commit();
			}
			using (var connection = _db.Open())
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("standin_test_item");
				query.AddFields("Subject");
				// "r9" finds R9 through the same case-insensitive key.
				query.AddWhere(r => r.tf["RecId"] == "r9");
				Assert.Equal("Printer 9", query.FirstOrDefault(r => r.tf["Subject"].GetString()));
			}
		}

		[Fact]
		public void BulkInsertWritesItsRowsOverTheStandInsConnection()
		{
			// BulkInsert takes a database name, so the fixture's connection string is first
			// attached under standin-test.
			ODB.AttachDatabase("standin-test", new ConnectionParams(SqlServerStandIn.StandInProviderFactory.ProviderName, _db.ConnectionString, false, "standin-test"), false);
			using (var bulk = new BulkInsert("standin-test", "standin_test_item"))
			{
				var row = bulk.CreateNewRow();
				row.SetValue("RecId", "B1");
				row.SetValue("Subject", "Bulk");
				row.SetValue("IsActive", true);
				// The row is held in the cache and written only when Insert runs.
				bulk.InsertRowIntoCache(row);
				bulk.Insert();
			}
			using (var connection = _db.Open())
			using (var query = new Query { Connection = connection })
			{
				query.AddTable("standin_test_item");
				query.AddFields("Subject", "IsActive");
				query.AddWhere(r => r.tf["RecId"] == "b1");
				// The lookup by "b1" finds B1 without regard to case, and FetchBool's bool prints
				// as True.
				Assert.Equal("Bulk:True", query.FirstOrDefault(r => r.tf["Subject"].GetString() + ":" + r.tf["IsActive"].FetchBool()));
			}
		}

		[Fact]
		public void StatementTimeoutIsTheDataLayersTimeout()
		{
			// pg_sleep(3) outlasts a Timeout of 1, and the resulting error must surface as the
			// data layer's own DbTimeoutException.
			using (var connection = _db.Open())
			using (var command = new SimpleCommand("SELECT pg_sleep(3)") { Connection = connection, Timeout = 1 })
			{
				Assert.Throws<DbTimeoutException>(() => command.Execute());
			}
		}
	}
}
