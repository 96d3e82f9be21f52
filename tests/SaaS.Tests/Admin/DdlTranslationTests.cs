/*
 * Checks that TSqlTranslator.Translate turns the schema code's T-SQL DDL into PostgreSQL
 * statements, read from its Sql property. Column types are mapped to the tenant database's types,
 * key clauses lose clustering and sort direction, an alter column becomes separate type and
 * nullability clauses, and IF-guarded DDL becomes a DO block.
 */
using SqlServerStandIn;
using Xunit;

namespace SaaS.Tests.Admin
{
	/// <summary>The DDL that the schema code (DBMaintainOperations, DdlInternal) sends, as the database stand-in runs it.</summary>
	public class DdlTranslationTests
	{
		[Fact]
		public void CreateTableColumnsGetTheTenantDatabasesTypes()
		{
			// Each type is mapped on its own: nvarchar(32) becomes citext, datetime becomes
			// timestamp, bit becomes boolean and money becomes numeric(19,4). Nullability stays as
			// written.
			Assert.Equal("create table Vendor (RecId citext not null, Seen timestamp null, ReadOnly boolean null, Cost numeric(19,4) null)",
				TSqlTranslator.Translate("create table Vendor (RecId nvarchar(32) not null, Seen datetime null, ReadOnly bit null, Cost money null)").Sql);
		}

		[Fact]
		public void KeysLoseClusteringAndColumnOrder()
		{
			// The constraint name comes out double-quoted.
			Assert.Equal("alter table Vendor add constraint \"PK_Vendor\" primary key (RecId)",
				TSqlTranslator.Translate("alter table Vendor add constraint PK_Vendor primary key nonclustered (RecId ASC)").Sql);
		}

		[Fact]
		public void AlterColumnChangesTypeAndNullability()
		{
			Assert.Equal("alter table Vendor alter column Name TYPE citext, ALTER COLUMN Name SET NOT NULL",
				TSqlTranslator.Translate("alter table Vendor alter column Name nvarchar(200) not null").Sql);
		}

		[Fact]
		public void ConditionalDdlRunsAsABlock()
		{
			// The guard becomes an IF inside an outer DO block. The DROP INDEX runs through
			// EXECUTE format with the real index name looked up in pg_index for the table. That
			// lookup matches case-insensitively on the part of the name before '$', prefers an
			// exact-case match and falls back to the literal name.
			Assert.Equal("DO $$ BEGIN IF EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_A') THEN DO $tsqlname$ BEGIN EXECUTE format('DROP INDEX %I', coalesce((SELECT i.relname"
				+ " FROM pg_index x JOIN pg_class i ON i.oid = x.indexrelid WHERE x.indrelid = to_regclass('Vendor') AND lower(split_part(i.relname, '$', 1)) = lower('IX_A')"
				+ " ORDER BY split_part(i.relname, '$', 1) = 'IX_A' DESC LIMIT 1), 'IX_A')); END $tsqlname$; END IF; END $$",
				TSqlTranslator.Translate("IF EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_A') DROP INDEX IX_A ON Vendor").Sql);
		}
	}
}
