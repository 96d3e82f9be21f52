using System.Linq;
using DataLayer;
using SaaS.WebUI;
using Xunit;

namespace SaaS.Tests.Admin
{
	// the translations of a metadata property in the tenant's languages (LocalizationService.asmx)
	public class LocalizationTests
	{
		[Fact]
		public void TranslationsOfAFormNameAreKeptPerLanguage()
		{
			var session = AdminSession.Admin();
			LocalizationController.SetTranslationsByField("Form", "Problem.Form", "DisplayName", new FieldTranslation
			{
				FieldName = "DisplayName",
				Translations = { new Translation { Culture = "en-US", Value = "Problem" }, new Translation { Culture = "de-DE", Value = "Problem (de)" } }
			}, session);

			var read = LocalizationController.GetTranslationsByField("Form", "Problem.Form", "DisplayName", true, session);
			Assert.Equal(new[] { "en-US:Problem", "de-DE:Problem (de)" }, read.Translations.Select(t => t.Culture + ":" + t.Value));
			Assert.Empty(LocalizationController.GetTranslationsByField("Form", "NoSuch.Form", "DisplayName", false, session).Translations);
		}

		[Fact]
		public void ChangingTheEnglishNameOfATableKeepsWhoCreatedItsTranslations()
		{
			// the languages the program registers at its start (Global.asax.cs), German and French besides English
			global::DataLayer.Localization.LocalizationCultureRetriever.SetSupportedLanguagePacksHandler(LocalizationController.GetSupportedCultures);
			var session = AdminSession.Admin();
			string name = "RevTable" + System.Guid.NewGuid().ToString("N").Substring(0, 8) + "#";
			var table = new MetaDataDefinition.Revisions.R1.TableMetaData { TableRef = name, DisplayName = "Old name" };
			using (var connection = AdminSession.Open(session))
			{
				try
				{
					MetaDataTranslationTable.UpdateObjectTranslationItems(table, session, connection);
					Exec(connection, "UPDATE frs_def_translations SET createdby = 'Translator', createddatetime = timestamp '2020-01-01' WHERE objectname = @name", name);

					table.DisplayName = "New name";
					MetaDataTranslationTable.UpdateObjectTranslationItems(table, session, connection);

					Assert.Equal("2", Exec(connection, "SELECT count(*) FROM frs_def_translations WHERE objectname = @name AND propertyname = 'DisplayName' AND inenglish = 'New name' AND createdby = 'Translator' AND createddatetime = timestamp '2020-01-01'", name));
				}
				finally
				{
					Exec(connection, "DELETE FROM frs_def_translations WHERE objectname = @name", name);
					global::DataLayer.Localization.LocalizationCultureRetriever.SetSupportedLanguagePacksHandler(null);
				}
			}
		}

		private static string Exec(Connection connection, string sql, string name)
		{
			var command = connection.CreateCommand();
			command.CommandText = sql;
			var parameter = command.CreateParameter();
			parameter.ParameterName = "@name";
			parameter.Value = name;
			command.Parameters.Add(parameter);
			return sql.StartsWith("SELECT") ? System.Convert.ToString(command.ExecuteScalar()) : command.ExecuteNonQuery().ToString();
		}

		[Fact]
		public void AnExportTooLongForOneSheetNamesEachSheetOnce()
		{
			var session = AdminSession.Admin();
			// one row more than a sheet holds under its two header rows (LocalizationExport.ashx Export)
			var rows = Enumerable.Range(0, 65535).Select(i => new StringsGridRow { objectType = "Form", targetName = "Problem.Form", propertyName = "Label" + i, english = "Label", from = "Label", to = "Etikett" }).ToList();

			var book = LocalizationController.ExportToExcel(rows, "de-DE", "German (Germany)", "English (read only)", "Forms", session);

			Assert.Equal(2, book.Worksheets.Count);
			Assert.Equal(2, book.Worksheets.Select(s => s.Name).Distinct().Count());
		}
	}
}
