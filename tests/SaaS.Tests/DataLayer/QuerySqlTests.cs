/*
 * Checks the SQL text that Query.BuildSQL writes into an SQLBuilder, for a simple select and for a
 * nested subtraction.
 */
using DataLayer;
using Xunit;

namespace SaaS.Tests.DataLayer
{
	public class QuerySqlTests
	{
		[Fact]
		public void SelectNamesFieldsTableAndParameterisedWhere()
		{
			var query = new Query();
			query.AddTable("Incident");
			query.AddField("Subject");
			query.AddWhere(r => r.tf["Status"] == "Active");

			var sql = new SQLBuilder();
			query.BuildSQL(sql);
			var text = sql.ToString();

			Assert.Matches(@"(?is)^\s*SELECT\b.*\bSubject\b.*\bFROM\b.*\bIncident\b.*\bWHERE\b.*\bStatus\b\s*=\s*@\w+", text);
			// The compared value goes in as a parameter, so the literal Active never appears in
			// the SQL text.
			Assert.DoesNotContain("Active", text);
		}

		[Fact]
		public void SubtractingADifferenceKeepsItsParentheses()
		{
			var query = new Query();
			query.AddTable("Incident");
			query.AddField("Subject");
			query.AddWhere(r => r.tf["Priority"] - (r.tf["Urgency"] - r.tf["Impact"]) == 0);

			var sql = new SQLBuilder();
			query.BuildSQL(sql);

			// The parentheses must stay: with Priority 5, Urgency 3 and Impact 1, 5 - (3 - 1) is 3
			// but 5 - 3 - 1 is 1.
			Assert.Matches(@"\bPriority\s*-\s*\(\s*[\w.]*Urgency\s*-\s*[\w.]*Impact\s*\)", sql.ToString());
		}
	}
}
