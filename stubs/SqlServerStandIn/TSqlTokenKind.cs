// Stands in for SQL Server: kinds of the T-SQL tokens that the translator to PostgreSQL reads.
namespace SqlServerStandIn
{
	internal enum TSqlTokenKind
	{
		Word,
		QuotedIdentifier,
		String,
		Number,
		Parameter,
		Symbol
	}
}
