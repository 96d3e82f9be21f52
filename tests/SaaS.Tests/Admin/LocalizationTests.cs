/*
 * Exercises the translation store of metadata properties. A form name's per-language translations
 * are set and read back, and a table's English name is changed without losing who created its
 * translation rows. Dashboard-part rows are grouped into one field translation per property by a
 * private reader. The spreadsheet round trip is run with its header and language checks, and an
 * export overflows one worksheet. Tests that write rows directly go through Exec, key them by a
 * random object name and remove them in finally blocks.
 */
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
			// Two cultures are set for the one property, and the read below expects them back in
			// this order.
			LocalizationController.SetTranslationsByField("Form", "Problem.Form", "DisplayName", new FieldTranslation
			{
				FieldName = "DisplayName",
				Translations = { new Translation { Culture = "en-US", Value = "Problem" }, new Translation { Culture = "de-DE", Value = "Problem (de)" } }
			}, session);

			var read = LocalizationController.GetTranslationsByField("Form", "Problem.Form", "DisplayName", true, session);
			Assert.Equal(new[] { "en-US:Problem", "de-DE:Problem (de)" }, read.Translations.Select(t => t.Culture + ":" + t.Value));
			// An unknown form gives an empty list of translations rather than an error.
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
					// The first update creates the translation rows for the new table's
					// DisplayName.
					MetaDataTranslationTable.UpdateObjectTranslationItems(table, session, connection);
					// Marks the rows with a known creator and creation time so the second update
					// can be checked for keeping them.
					Exec(connection, "UPDATE frs_def_translations SET createdby = 'Translator', createddatetime = timestamp '2020-01-01' WHERE objectname = @name", name);

					table.DisplayName = "New name";
					MetaDataTranslationTable.UpdateObjectTranslationItems(table, session, connection);

					// Two rows must carry the new English name and still the marked creator and
					// time, which shows the second update changed the existing rows rather than
					// recreating them.
					Assert.Equal("2", Exec(connection, "SELECT count(*) FROM frs_def_translations WHERE objectname = @name AND propertyname = 'DisplayName' AND inenglish = 'New name' AND createdby = 'Translator' AND createddatetime = timestamp '2020-01-01'", name));
				}
				finally
				{
					Exec(connection, "DELETE FROM frs_def_translations WHERE objectname = @name", name);
					global::DataLayer.Localization.LocalizationCultureRetriever.SetSupportedLanguagePacksHandler(null);
				}
			}
		}

		[Fact]
		public void TheFieldTranslationOfEachPropertyIsHandedBackWithItsTranslations()
		{
			var session = AdminSession.Admin();
			string name = "LocPart" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
			// GetFieldTranslation is private and static, so the test calls it by reflection.
			var read = typeof(DashboardLocalizationController).GetMethod("GetFieldTranslation", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
			using (var connection = AdminSession.Open(session))
			{
				try
				{
					// Three rows: two cultures of Description and one of Name, so the reader
					// should finish one field and leave the second open.
					Exec(connection, "INSERT INTO bradalin_def_translations (objecttype, objectname, propertyname, culture, translation) VALUES ('DashboardPart', @name, 'Description', 'de-DE', 'Beschreibung'), ('DashboardPart', @name, 'Description', 'en-US', 'Description'), ('DashboardPart', @name, 'Name', 'de-DE', 'Teil')", name);
					string previous = "";
					FieldTranslation field = null;
					var fields = new System.Collections.Generic.List<FieldTranslation>();
					using (var query = new Query { Connection = connection })
					{
						query.AddTable("Bradalin_def_translations");
						query.AddFields("PropertyName", "Culture", "Translation");
						query.AddWhere(r => r.tf["ObjectName"] == name);
						// Ordering by property, then by culture, hands the reader each property's
						// rows together, and its grouping by the previous name depends on that.
						query.AddOrderBy(r => r.tf["PropertyName"]);
						query.AddOrderBy(r => r.tf["Culture"]);
						// each record in turn, as a reader of the object's translations hands it the name and field it has so far
						foreach (global::DataLayer.Record r in query)
						{
							// Reflection writes by-reference arguments back into the array, so
							// previous and field are read from it after each call and fed into the
							// next.
							var args = new object[] { r, previous, fields, field };
							read.Invoke(null, args);
							previous = (string)args[1];
							field = (FieldTranslation)args[3];
						}
					}

					// Only Description reaches the list, because a field is added when the next
					// property begins; the last one, Name, stays in field.
					Assert.Equal(new[] { "Description:de-DE=Beschreibung,en-US=Description" }, fields.Select(f => f.FieldName + ":" + string.Join(",", f.Translations.Select(t => t.Culture + "=" + t.Value))));
					Assert.Equal("Name", previous);
					Assert.Equal(new[] { "de-DE=Teil" }, field.Translations.Select(t => t.Culture + "=" + t.Value));
				}
				finally
				{
					Exec(connection, "DELETE FROM bradalin_def_translations WHERE objectname = @name", name);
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
		public void ASavedTranslationFileWithABadHeaderOrMixedLanguagesIsRefused()
		{
			var session = AdminSession.Admin();
			// a file as the language attachment saves it (LanguageAttachment Post, Put), read back as its grid data (LanguageAttachment Get)
			var rows = new System.Collections.Generic.List<SaaS.WebUI.RestAPI.Model.Records> { new SaaS.WebUI.RestAPI.Model.Records { objectType = "Form", objectName = "Problem.Form", propertyName = "Label", from = "Label", translation = "Etikett" } };
			// Saves the workbook in the older spreadsheet format and wraps the bytes in a fresh
			// stream positioned at the start, as an uploaded file would be read.
			System.Func<SpreadsheetGear.IWorkbook, System.IO.Stream> saved = book =>
			{
				var stream = new System.IO.MemoryStream();
				book.SaveToStream(stream, SpreadsheetGear.FileFormat.Excel8);
				return new System.IO.MemoryStream(stream.ToArray());
			};
			// A file saved straight from the converter must read back with its one translation.
			Assert.Equal(new[] { "Etikett" }, LocalizationController.GetJSONDataFromExcel(saved(LocalizationController.ConvertDataToExcelFormat(rows, "de-DE", "German (Germany)", session)), session).updatedLangFileData.Select(r => r.translation));

			var badHeader = LocalizationController.ConvertDataToExcelFormat(rows, "de-DE", "German (Germany)", session);
			// Overwrites one header cell so the first worksheet fails the header check.
			badHeader.Worksheets[0].Cells[1, 0].Formula = "Type";
			var mixed = LocalizationController.ConvertDataToExcelFormat(rows, "de-DE", "German (Germany)", session);
			var french = mixed.Worksheets.Add();
			// Copies the first three rows and eight columns of the German sheet into a second
			// sheet, then sets its culture cell to French, so the two sheets differ only in
			// language.
			for (int row = 0; row < 3; row++)
				for (int column = 0; column < 8; column++)
					french.Cells[row, column].Formula = mixed.Worksheets[0].Cells[row, column].Formula;
			french.Cells[0, 0].Formula = "fr-FR";

			Assert.Equal("Imported file has incorrect format in worksheet 1.", Assert.ThrowsAny<System.Exception>(() => LocalizationController.GetJSONDataFromExcel(saved(badHeader), session)).Message);
			Assert.Equal("Imported file has worksheets of different lanaguage.", Assert.ThrowsAny<System.Exception>(() => LocalizationController.GetJSONDataFromExcel(saved(mixed), session)).Message);
		}

		[Fact]
		public void AnExportTooLongForOneSheetNamesEachSheetOnce()
		{
			var session = AdminSession.Admin();
			// one row more than a sheet holds under its two header rows (LocalizationExport.ashx Export)
			var rows = Enumerable.Range(0, 65535).Select(i => new StringsGridRow { objectType = "Form", targetName = "Problem.Form", propertyName = "Label" + i, english = "Label", from = "Label", to = "Etikett" }).ToList();

			var book = LocalizationController.ExportToExcel(rows, "de-DE", "German (Germany)", "English (read only)", "Forms", session);

			Assert.Equal(2, book.Worksheets.Count);
			// Two distinct names for two sheets show that the overflow sheet did not reuse the
			// first sheet's name.
			Assert.Equal(2, book.Worksheets.Select(s => s.Name).Distinct().Count());
		}
	}
}
