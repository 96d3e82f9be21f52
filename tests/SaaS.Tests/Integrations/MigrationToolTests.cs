/*
 * Checks how MetaDataConversionService.ConvertDef turns a table of a second PostgreSQL database
 * into a table definition. Each data test creates its table with raw Npgsql commands, converts it,
 * asserts on the definition and drops the table in finally, so a failing assertion leaves no table
 * behind. DROP IF EXISTS before each CREATE covers a table left over from an interrupted run. The
 * error tests point ConvertDef at a database without the catalog views, or at a name that has no
 * table.
 */
using System;
using DataLayer;
using Npgsql;
using SaaS.Tests.Admin;
using SaaS.WebUI.MetaDataConversion;
using Xunit;

namespace SaaS.Tests.Integrations
{
	/// <summary>
	/// Migration tool: MigrationToolService.ConvertDef reads a business object of an ITSM database (here tenant_staging, a second
	/// database of the server with the stand-in's catalog) through MetaDataConversionService and answers its table definition.
	/// </summary>
	public class MigrationToolTests
	{
		/// <summary>
		/// The port comes from TENANT_DB_PORT and falls back to 55433 when the variable is unset.
		/// </summary>
		private static readonly string Itsm =
			$"Host=127.0.0.1;Port={Environment.GetEnvironmentVariable("TENANT_DB_PORT") ?? "55433"};Database=tenant_staging;Username=postgres";

		/// <summary>
		/// Runs one or more semicolon-separated statements on a connection of its own that closes
		/// on return. Only setup and teardown use it, apart from ConvertDef's own reads.
		/// </summary>
		private static void Sql(string sql)
		{
			using (var connection = new NpgsqlConnection(Itsm))
			using (var command = new NpgsqlCommand(sql, connection))
			{
				connection.Open();
				command.ExecuteNonQuery();
			}
		}

		[Fact]
		public void ConvertDefAnswersTheColumnsTypesAndKeyOfTheItsmTable()
		{
			// The table is created unquoted, so PostgreSQL stores its name in lower case.
			Sql("DROP TABLE IF EXISTS itsmproblem; CREATE TABLE itsmproblem (recid varchar(32) PRIMARY KEY, subject varchar(120) NOT NULL, priority int, opened timestamp, closed boolean)");
			try
			{
				// The mixed-case name ItsmProblem still reaches the lower-case table. The TableRef
				// is therefore compared lower-cased and ends with '#'.
				var table = new MetaDataConversionService().ConvertDef(AdminSession.Admin(), "BusinessObject", "ItsmProblem", Itsm);

				Assert.Equal("itsmproblem#", table.TableRef.ToLowerInvariant());
				Assert.Equal("recid", table.PrimaryKeyFieldRef);
				// The expected keys are in alphabetical order, not creation order, so the
				// definition's Fields must enumerate sorted.
				Assert.Equal(new[] { "closed", "opened", "priority", "recid", "subject" }, table.Fields.Keys);
				Assert.Equal(120, table.Fields["subject"].Length);
				Assert.False(table.Fields["subject"].Nullable);
				// int and varchar(120) must map to different data types, while the varchar keeps
				// its length and NOT NULL.
				Assert.NotEqual(table.Fields["priority"].DataType, table.Fields["subject"].DataType);
			}
			finally
			{
				Sql("DROP TABLE itsmproblem");
			}
		}

		[Fact]
		public void ConvertDefOnADatabaseWithoutTheCatalogViewsAnswersTheDatabasesError()
		{
			// the server's own database "postgres" lacks the stand-in's catalog and sys.messages, which the error's lookup reads
			var error = Assert.Throws<SaaSDbException>(() => new MetaDataConversionService().ConvertDef(AdminSession.Admin(), "BusinessObject", "ItsmProblem", Itsm.Replace("tenant_staging", "postgres")));
			Assert.Contains("INFORMATION_SCHEMA.COLUMNS", error.Message);
		}

		[Fact]
		public void ConvertDefOfATableTheItsmDatabaseLacksIsRefused()
		{
			var error = Assert.Throws<ArgumentException>(() => new MetaDataConversionService().ConvertDef(AdminSession.Admin(), "BusinessObject", "NoSuchItsmObject", Itsm));
			// ParamName boName shows that the refusal is an argument check on the business object
			// name, not a database error.
			Assert.Equal("boName", error.ParamName);
		}

		[Fact]
		public void ConvertDefAnswersTheLengthOfAFixedLengthTextKey()
		{
			Sql("DROP TABLE IF EXISTS itsmcarrier; CREATE TABLE itsmcarrier (code char(3) PRIMARY KEY, name varchar(60))");
			try
			{
				var table = new MetaDataConversionService().ConvertDef(AdminSession.Admin(), "BusinessObject", "ItsmCarrier", Itsm);

				Assert.Equal("code", table.PrimaryKeyFieldRef);
				// char(3) must yield Length 3 and a data type different from varchar's, so
				// fixed-length and variable-length text stay apart.
				Assert.Equal(3, table.Fields["code"].Length);
				Assert.NotEqual(table.Fields["name"].DataType, table.Fields["code"].DataType);
			}
			finally
			{
				Sql("DROP TABLE itsmcarrier");
			}
		}
	}
}
