// Stands in for SQL Server: one token of a T-SQL statement, as the translator to PostgreSQL rewrites it.
namespace SqlServerStandIn
{
	internal sealed class TSqlToken
	{
		public TSqlTokenKind Kind;
		public string Text;
		public bool SpaceBefore;
		public string Name; // a quoted identifier as written, before it was lower-cased

		public TSqlToken(TSqlTokenKind kind, string text, bool spaceBefore = true)
		{
			Kind = kind;
			Text = text;
			SpaceBefore = spaceBefore;
		}

		public bool IsWord(string word)
		{
			return Kind == TSqlTokenKind.Word && string.Equals(Text, word, System.StringComparison.OrdinalIgnoreCase);
		}

		public bool IsSymbol(string symbol)
		{
			return Kind == TSqlTokenKind.Symbol && Text == symbol;
		}

		public override string ToString()
		{
			return Text;
		}
	}
}
