/*
 * Builds the rows of the translation strings grid, and the suggestions shown beside them, from the
 * translations table. ReadTranslationEntries reads rows with optional equality filters.
 * GetStringsGridData reads the source and target cultures and pairs rows by their object type,
 * object name and property key. For untranslated rows it asks FindSuggestions for translations
 * already stored for the same English text, and GetSuggestionsByField does that lookup for one
 * property. Each public method opens one connection, hands it to the helpers and disposes it at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI
{
	public static partial class LocalizationController
	{
		private const string TranslationsTableName = "Bradalin_def_translations";

		public static void SetContextCulture(string culture, bool switchLanguage)
		{
			SetContextCulture(culture, switchLanguage, null);
		}

		/// <summary>
		/// Rows follow the source culture in read order; a key that exists only in the target
		/// culture produces no row.
		/// </summary>
		public static List<StringsGridRow> GetStringsGridData(string targetType, string targetName, string objectType, string area, string areaType,
			string fromLanguage, string toLanguage, bool suggestTranslation, ISessionContext context)
		{
			using (var connection = new Connection(context))
			{
				List<TranslationEntry> source = ReadTranslationEntries(connection, fromLanguage, targetType, targetName, null);
				// Grouping before ToDictionary keeps duplicate keys in the target culture from
				// throwing; the first row read for a key wins.
				Dictionary<string, TranslationEntry> target = ReadTranslationEntries(connection, toLanguage, targetType, targetName, null)
					.GroupBy(e => e.Key)
					.ToDictionary(g => g.Key, g => g.First());

				var rows = new List<StringsGridRow>();
				foreach (TranslationEntry entry in source)
				{
					TranslationEntry translated;
					target.TryGetValue(entry.Key, out translated);
					// Audit fields come from the target row when it exists, else from the source
					// row. With key Form|Incident|Title, a source fr-FR Titre and no de-DE row,
					// the row is new, to is null and its audit fields are the fr-FR row's. from
					// falls back to the English text only when the source translation is null, not
					// when it is empty.
					var row = new StringsGridRow
					{
						id = entry.Key,
						isNew = translated == null,
						from = entry.Translation ?? entry.InEnglish,
						to = translated == null ? null : translated.Translation,
						targetName = entry.ObjectName,
						objectType = string.IsNullOrEmpty(objectType) ? entry.ObjectType : objectType,
						propertyName = entry.PropertyName,
						propertyDisplayName = entry.PropertyName,
						english = entry.InEnglish,
						createdBy = (translated ?? entry).CreatedBy,
						createdDateTime = (translated ?? entry).CreatedDateTime,
						modifiedBy = (translated ?? entry).ModifiedBy,
						modifiedDateTime = (translated ?? entry).ModifiedDateTime
					};
					// Suggestions cost one extra query for each untranslated row that has English
					// text.
					if (suggestTranslation && translated == null && !string.IsNullOrEmpty(entry.InEnglish))
					{
						row.suggestions = FindSuggestions(connection, toLanguage, entry.InEnglish, null);
						row.isSuggested = row.suggestions.Count > 0;
					}
					rows.Add(row);
				}
				return rows;
			}
		}

		public static List<string[]> GetSuggestionsByField(string targetType, string targetName, string objectType, string area, string areaType,
			string toLanguage, string propertyName, ISessionContext context)
		{
			using (var connection = new Connection(context))
			{
				// A null culture applies no culture filter, so the English text comes from
				// whichever row of the property is read first.
				TranslationEntry english = ReadTranslationEntries(connection, null, targetType, targetName, propertyName).FirstOrDefault();
				if (english == null || string.IsNullOrEmpty(english.InEnglish))
				{
					return new List<string[]>();
				}
				// Unlike the grid, suggestions here are also limited to the same property name;
				// each pair is the English text followed by one suggestion.
				return FindSuggestions(connection, toLanguage, english.InEnglish, propertyName)
					.Select(s => new[] { english.InEnglish, s })
					.ToList();
			}
		}

		/// <summary>
		/// Returns the distinct non-empty translations in read order. The duplicate check is the
		/// case-sensitive List.Contains, so Titre and titre both stay.
		/// </summary>
		private static List<string> FindSuggestions(IConnection connection, string culture, string english, string propertyName)
		{
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(TranslationsTableName);
				query.AddField(MetaDataTranslationTable.TranslationField);
				query.AddWhere(r => r.tf[MetaDataTranslationTable.CultureField] == (DataValue)culture
					&& r.tf[MetaDataTranslationTable.InEnglishField] == (DataValue)english);
				if (!string.IsNullOrEmpty(propertyName))
				{
					query.AddWhere(r => r.tf[MetaDataTranslationTable.PropertyNameField] == (DataValue)propertyName);
				}
				var suggestions = new List<string>();
				foreach (Record r in query)
				{
					string translation = r.tf[MetaDataTranslationTable.TranslationField].GetString();
					if (!string.IsNullOrEmpty(translation) && !suggestions.Contains(translation))
					{
						suggestions.Add(translation);
					}
				}
				return suggestions;
			}
		}

		/// <summary>
		/// Every null or empty argument leaves that column unfiltered, so passing all four as null
		/// reads the whole table. A missing created or modified date becomes DateTime.MinValue.
		/// </summary>
		private static List<TranslationEntry> ReadTranslationEntries(IConnection connection, string culture, string objectType, string objectName, string propertyName)
		{
			using (var query = new Query { Connection = connection })
			{
				query.AddTable(TranslationsTableName);
				query.AddFields(MetaDataTranslationTable.CultureField, MetaDataTranslationTable.ObjectTypeField, MetaDataTranslationTable.ObjectNameField,
					MetaDataTranslationTable.PropertyNameField, MetaDataTranslationTable.InEnglishField, MetaDataTranslationTable.TranslationField,
					MetaDataTranslationTable.CreatedByField, MetaDataTranslationTable.CreatedDateTimeField,
					MetaDataTranslationTable.ModifiedByField, MetaDataTranslationTable.LastModifiedDateTimeField);
				if (!string.IsNullOrEmpty(culture))
				{
					query.AddWhere(r => r.tf[MetaDataTranslationTable.CultureField] == (DataValue)culture);
				}
				if (!string.IsNullOrEmpty(objectType))
				{
					query.AddWhere(r => r.tf[MetaDataTranslationTable.ObjectTypeField] == (DataValue)objectType);
				}
				if (!string.IsNullOrEmpty(objectName))
				{
					query.AddWhere(r => r.tf[MetaDataTranslationTable.ObjectNameField] == (DataValue)objectName);
				}
				if (!string.IsNullOrEmpty(propertyName))
				{
					query.AddWhere(r => r.tf[MetaDataTranslationTable.PropertyNameField] == (DataValue)propertyName);
				}

				var entries = new List<TranslationEntry>();
				foreach (Record r in query)
				{
					entries.Add(new TranslationEntry
					{
						ObjectType = r.tf[MetaDataTranslationTable.ObjectTypeField].GetString(),
						ObjectName = r.tf[MetaDataTranslationTable.ObjectNameField].GetString(),
						PropertyName = r.tf[MetaDataTranslationTable.PropertyNameField].GetString(),
						InEnglish = r.tf[MetaDataTranslationTable.InEnglishField].GetString(),
						Translation = r.tf[MetaDataTranslationTable.TranslationField].GetString(),
						CreatedBy = r.tf[MetaDataTranslationTable.CreatedByField].GetString(),
						CreatedDateTime = r.tf[MetaDataTranslationTable.CreatedDateTimeField].FetchDateTime() ?? DateTime.MinValue,
						ModifiedBy = r.tf[MetaDataTranslationTable.ModifiedByField].GetString(),
						ModifiedDateTime = r.tf[MetaDataTranslationTable.LastModifiedDateTimeField].FetchDateTime() ?? DateTime.MinValue
					});
				}
				return entries;
			}
		}

		private sealed class TranslationEntry
		{
			public string ObjectType;
			public string ObjectName;
			public string PropertyName;
			public string InEnglish;
			public string Translation;
			public string CreatedBy;
			public DateTime CreatedDateTime;
			public string ModifiedBy;
			public DateTime ModifiedDateTime;

			/// <summary>
			/// Null parts concatenate as empty strings: ObjectType Form, ObjectName Incident and a
			/// null PropertyName give Form|Incident|.
			/// </summary>
			public string Key
			{
				get { return ObjectType + "|" + ObjectName + "|" + PropertyName; }
			}
		}
	}
}
