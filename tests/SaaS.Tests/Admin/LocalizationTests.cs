using System.Linq;
using DataLayer;
using SaaS.WebUI;
using Xunit;

namespace SaaS.Tests.Admin
{
	// M14: the translations of a metadata property in the tenant's languages (LocalizationService.asmx)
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
