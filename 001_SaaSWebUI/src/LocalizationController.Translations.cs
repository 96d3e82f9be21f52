/*
 * Translation lookups and updates over two stores. One is the translations table, read through
 * MetaDataTranslationTable; the other is pick-list tables, where each culture's text sits in its
 * own column beside the base English field. ReadFieldTranslation turns a translations query into
 * one FieldTranslation for both the field and per-string lookups. The pick-list methods check the
 * table schema before touching a culture column and skip, or refuse, a culture that has none.
 * GetPickListLocalizedRecords reshapes the rows of GetPickListLocalizedStrings into export
 * Records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.RestAPI.Model;

namespace SaaS.WebUI
{
	public static partial class LocalizationController
	{
		/// <summary>
		/// Name under which the InEnglish value is added to or removed from field translations. It
		/// is also the culture whose pick-list text is read from the base field itself.
		/// </summary>
		private const string EnglishCulture = "en-US";

		public static bool StringExist(string languagePackId, string objectType, string objectName, string propertyName, IConnection conn)
		{
			return MetaDataTranslationTable.CheckTranslationAlreadyExists(conn, languagePackId, objectType, objectName, propertyName);
		}

		public static bool StringExist(string languagePackId, string objectType, string objectName, string propertyName, string original, IConnection conn)
		{
			using (var query = MetaDataTranslationTable.GetTranslations(languagePackId, objectType, objectName, propertyName, original, null, conn))
			{
				return query.Any();
			}
		}

		public static FieldTranslation GetTranslationsByField(string objectType, string objectName, string propertyName, bool includeEnglish, ISessionContext context)
		{
			using (var conn = new Connection(context))
			{
				return ReadFieldTranslation(MetaDataTranslationTable.GetTranslations(null, objectType, objectName, propertyName, null, null, conn), propertyName, includeEnglish);
			}
		}

		/// <summary>
		/// An empty value returns an empty translation without opening a connection. Otherwise
		/// every translation of that English text for the type and property is gathered, with
		/// English included.
		/// </summary>
		public static FieldTranslation GetTranslationsForString(string value, string objectType, string propertyName, ISessionContext context)
		{
			if (string.IsNullOrEmpty(value))
				return new FieldTranslation { FieldName = propertyName };

			using (var conn = new Connection(context))
			{
				return ReadFieldTranslation(MetaDataTranslationTable.GetTranslations(null, objectType, null, propertyName, value, null, conn), propertyName, true);
			}
		}

		/// <summary>
		/// Takes ownership of the query and disposes it. The English text comes from the first row
		/// read, even one dropped for an empty culture, and each culture keeps its first value.
		/// Rows fr-FR Titre and de-DE Titel with English Title give en-US Title, fr-FR, de-DE when
		/// English is included.
		/// </summary>
		private static FieldTranslation ReadFieldTranslation(Query query, string propertyName, bool includeEnglish)
		{
			var result = new FieldTranslation { FieldName = propertyName };
			string english = null;
			using (query)
			{
				foreach (var record in query)
				{
					var culture = record.tf[MetaDataTranslationTable.CultureField].GetString();
					if (english == null)
						english = record.tf[MetaDataTranslationTable.InEnglishField].GetString();
					if (string.IsNullOrEmpty(culture) || result.ContainsKey(culture))
						continue;
					result.Translations.Add(new Translation { Culture = culture, Value = record.tf[MetaDataTranslationTable.TranslationField].GetString() });
				}
			}

			// English is put first only when it came from InEnglish; an en-US row read from the
			// table stays where it was read, and excluding English also removes such a row.
			if (includeEnglish && english != null && !result.ContainsKey(EnglishCulture))
				result.Translations.Insert(0, new Translation { Culture = EnglishCulture, Value = english });
			else if (!includeEnglish)
				result.Translations.RemoveAll(t => t.Culture == EnglishCulture);

			return result;
		}

		/// <summary>
		/// Removes only the language rows for that culture; its rows in the translations table are
		/// left as they are.
		/// </summary>
		public static void DeleteCultureRecord(string cultureName, IConnection conn)
		{
			using (var delete = new Delete("bradalin_def_Languages") { Connection = conn })
			{
				delete.AddWhere(r => r.tf["Culture"] == cultureName);
				delete.Execute();
			}
		}

		/// <summary>
		/// Returns the number of rows updated, or 0 when an identifier is missing, English is null
		/// or the table has no column for the language pack. Every row whose base field equals the
		/// English text receives the same translation, and an empty English string is allowed.
		/// </summary>
		public static int UpdateTranslationForPickList(string languagePackId, string tableName, string fieldName, string english, string translation, ISessionContext context)
		{
			if (string.IsNullOrEmpty(languagePackId) || string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(fieldName) || english == null)
				return 0;

			var localizedColumnName = GetLocalizedColumnName(fieldName, languagePackId);
			using (var conn = new Connection(context))
			{
				if (!SchemaQuery.GetTableSchema(conn, tableName, null, true).columns.ContainsKey(localizedColumnName.ToLower()))
					return 0;

				using (var update = new global::DataLayer.Update(tableName) { Connection = conn })
				{
					update.SetValue(localizedColumnName, translation);
					update.AddWhere(r => r.tf[fieldName] == english);
					return update.Execute();
				}
			}
		}

		/// <summary>
		/// A null or empty table list returns an empty list without opening a connection. Tables
		/// without metadata are skipped, as are fields whose target or source culture column is
		/// missing. Rows with an empty base value are dropped, and delta also drops rows already
		/// translated. When an export window is requested, only rows whose last modified time lies
		/// within its bounds are kept, with both ends included.
		/// </summary>
		public static List<PickListString> GetPickListLocalizedStrings(string cultureCode, string fromCulture, List<string> pickListTables, ISessionContext context,
			bool delta, ExportSinceModel exportSinceModel, bool isExportSince, string area)
		{
			var result = new List<PickListString>();
			if (pickListTables == null || pickListTables.Count == 0)
				return result;

			DateTime? sinceFrom = null, sinceTo = null;
			if (isExportSince && exportSinceModel != null)
			{
				DateTime d;
				// Text that does not parse leaves that bound open; a parsed time is adjusted to
				// UTC before the comparison.
				if (DateTime.TryParse(exportSinceModel.fdate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out d))
					sinceFrom = d;
				if (DateTime.TryParse(exportSinceModel.tdate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out d))
					sinceTo = d;
			}

			using (var conn = new Connection(context))
			{
				foreach (var tableRef in pickListTables)
				{
					var tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, context);
					if (tableMeta == null)
						continue;
					var columns = SchemaQuery.GetTableSchema(conn, tableMeta.TableName, null, true).columns;

					foreach (var fieldName in FindLocalizableFieldsByTable(tableRef, context))
					{
						var toColumn = GetLocalizedColumnName(fieldName, cultureCode);
						// The source is the base field when fromCulture is empty or en-US;
						// otherwise, as for the target, it is the field's column for that culture.
						var fromColumn = string.IsNullOrEmpty(fromCulture) || fromCulture == EnglishCulture ? fieldName : GetLocalizedColumnName(fieldName, fromCulture);
						if (!columns.ContainsKey(toColumn.ToLower()) || !columns.ContainsKey(fromColumn.ToLower()))
							continue;

						var query = new Query { Connection = conn };
						query.AddTable(tableMeta.TableName);
						query.AddFields("RecId", fieldName, toColumn, "CreatedBy", "CreatedDateTime", "LastModBy", "LastModDateTime");
						if (fromColumn != fieldName)
							query.AddField(fromColumn);

						foreach (var record in query)
						{
							var english = record.tf[fieldName].GetString();
							if (string.IsNullOrEmpty(english))
								continue;
							var to = record.tf[toColumn].GetString();
							if (delta && !string.IsNullOrEmpty(to))
								continue;
							// A missing modification time becomes DateTime.MinValue, so such rows
							// fall out whenever a lower bound is set.
							var modified = record.tf["LastModDateTime"].FetchDateTime() ?? DateTime.MinValue;
							if ((sinceFrom.HasValue && modified < sinceFrom.Value) || (sinceTo.HasValue && modified > sinceTo.Value))
								continue;

							result.Add(new PickListString
							{
								id = record.tf["RecId"].GetString(),
								ObjectType = PICKLIST_ITEMS_OBJECT_TYPE,
								ObjectName = tableRef,
								PropertyName = fieldName,
								PropertyDisplayName = fieldName,
								English = english,
								From = fromColumn == fieldName ? english : record.tf[fromColumn].GetString(),
								To = to,
								CreatedBy = record.tf["CreatedBy"].GetString(),
								CreatedDateTime = record.tf["CreatedDateTime"].FetchDateTime() ?? DateTime.MinValue,
								ModifiedBy = record.tf["LastModBy"].GetString(),
								ModifiedDateTime = modified
							});
						}
					}
				}
			}
			return result;
		}

		public static List<Records> GetPickListLocalizedRecords(string cultureCode, string fromCulture, List<string> pickListTables, ISessionContext context,
			bool delta, ExportSinceModel exportSinceModel, bool isExportSince, string area)
		{
			// Status is Draft when no translation exists and Published otherwise. The modified
			// time is written in the round-trip o format with the invariant culture.
			return GetPickListLocalizedStrings(cultureCode, fromCulture, pickListTables, context, delta, exportSinceModel, isExportSince, area)
				.Select(p => new Records(p.ObjectType, p.ObjectName, p.PropertyName, p.From, p.To, area,
					string.IsNullOrEmpty(p.To) ? StringsGridRow.translationStatus.Draft.ToString() : StringsGridRow.translationStatus.Published.ToString())
				{
					nativeLanguage = p.English,
					lastModifiedBy = p.ModifiedBy,
					lastModifiedOn = p.ModifiedDateTime.ToString("o", CultureInfo.InvariantCulture)
				})
				.ToList();
		}

		/// <summary>
		/// Returns an empty list when no business object is chosen. Each object name is queried in
		/// the toLanguage culture once per object type, or once with a null type when none are
		/// chosen. The area is always All, the original text and nativeLanguage both carry the
		/// English value, and status follows the same Draft or Published rule.
		/// </summary>
		public static List<Records> GetSpecificBusinessObjectStrings(ISessionContext context, string[] selectedBO, string[] selectedOT, string toLanguage)
		{
			var records = new List<Records>();
			if (selectedBO == null || selectedBO.Length == 0)
				return records;

			var objectTypes = selectedOT == null || selectedOT.Length == 0 ? new string[] { null } : selectedOT;
			using (var conn = new Connection(context))
			{
				foreach (var objectName in selectedBO)
				{
					foreach (var objectType in objectTypes)
					{
						using (var query = MetaDataTranslationTable.GetTranslations(toLanguage, objectType, objectName, null, null, null, conn))
						{
							foreach (var record in query)
							{
								var translation = record.tf[MetaDataTranslationTable.TranslationField].GetString();
								records.Add(new Records(
									record.tf[MetaDataTranslationTable.ObjectTypeField].GetString(),
									record.tf[MetaDataTranslationTable.ObjectNameField].GetString(),
									record.tf[MetaDataTranslationTable.PropertyNameField].GetString(),
									record.tf[MetaDataTranslationTable.InEnglishField].GetString(),
									translation,
									"All",
									string.IsNullOrEmpty(translation) ? StringsGridRow.translationStatus.Draft.ToString() : StringsGridRow.translationStatus.Published.ToString())
								{
									nativeLanguage = record.tf[MetaDataTranslationTable.InEnglishField].GetString()
								});
							}
						}
					}
				}
			}
			return records;
		}
	}
}
