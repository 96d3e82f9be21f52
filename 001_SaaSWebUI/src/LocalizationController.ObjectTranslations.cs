/*
 * Reads, lists and deletes rows of the translations table for one object, identified by object
 * type and name. GetObjectTranslations opens its own connection and groups the rows by property
 * name into FieldTranslation entries, with one value per culture. ListTranslatedPropertyNames and
 * ClearTranslations run on a connection that the caller owns and keeps open.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI
{
	public static partial class LocalizationController
	{
		public static Dictionary<string, FieldTranslation> GetObjectTranslations(string objectType, string objectName, ISessionContext context)
		{
			var result = new Dictionary<string, FieldTranslation>();
			using (var conn = new Connection(context))
			using (var query = MetaDataTranslationTable.GetTranslations(null, objectType, objectName, null, conn))
			{
				foreach (var record in query)
				{
					var propertyName = record.tf[MetaDataTranslationTable.PropertyNameField].GetString();
					var culture = record.tf[MetaDataTranslationTable.CultureField].GetString();
					// Rows missing a property name or a culture are dropped rather than stored
					// under an empty key.
					if (string.IsNullOrEmpty(propertyName) || string.IsNullOrEmpty(culture))
					{
						continue;
					}

					FieldTranslation translation;
					if (!result.TryGetValue(propertyName, out translation))
					{
						translation = new FieldTranslation { FieldName = propertyName };
						result.Add(propertyName, translation);
					}

					// Only the first row read for a culture is kept. For example, rows (Title,
					// fr-FR, Titre) then (Title, fr-FR, Intitulé) give Title a single fr-FR value,
					// Titre.
					if (!translation.ContainsKey(culture))
					{
						translation.Translations.Add(new Translation { Culture = culture, Value = record.tf[MetaDataTranslationTable.TranslationField].GetString() });
					}
				}
			}
			return result;
		}

		public static List<string> ListTranslatedPropertyNames(string objectType, string objectName, IConnection conn)
		{
			using (var query = MetaDataTranslationTable.GetTranslations(null, objectType, objectName, null, conn))
			{
				return query.Select(r => r.tf[MetaDataTranslationTable.PropertyNameField].GetString())
					.Where(p => !string.IsNullOrEmpty(p))
					.Distinct()
					.ToList();
			}
		}

		/// <summary>
		/// Every culture's row for the property is removed, because the delete filters on type,
		/// name and property only.
		/// </summary>
		public static void ClearTranslations(string objectType, string objectName, string propertyName, IConnection conn)
		{
			using (var delete = new Delete("Bradalin_def_translations") { Connection = conn })
			{
				delete.AddWhere(r => r.tf[MetaDataTranslationTable.ObjectTypeField] == objectType);
				delete.AddWhere(r => r.tf[MetaDataTranslationTable.ObjectNameField] == objectName);
				delete.AddWhere(r => r.tf[MetaDataTranslationTable.PropertyNameField] == propertyName);
				delete.Execute();
			}
		}
	}
}
