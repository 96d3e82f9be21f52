/*
 * Helpers that find and run saved searches and fill stored search conditions with display text.
 * RunSavedSearch loads a search by id, passes its conditions through
 * GetTranslatedQueryDefinitionV2, builds an ObjectQuery from them and returns each row as a
 * WebServiceBusinessObject whose values go through WebServiceFieldValue.
 * GetTranslatedQueryDefinitionV2 edits the conditions it is given in place, and
 * GetTranslatedQueryDefinition serializes that result to JSON. The methods that open a Connection
 * dispose of it before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;
using System.DirectoryServices.Protocols;

using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1;
using ServiceManager.Logging;
using DataLayer.Logging;
using JsonReadWrite;

#region Extensions

namespace DataLayer.Utility
{
	/// <summary>
	/// A name and value pair for one field of a result row. Value is stored as given and converted
	/// only when it is read.
	/// </summary>
	public class WebServiceFieldValue
	{
		public string Name { get; set; }
		private object _value;
		public object Value
		{
			get
			{
				if (_value == null)
				{
					return null;
				}
				// A Date is read back as a DateTime through its explicit conversion, and a
				// Currency as its string form. Anything else, null included, comes back unchanged.
				if (_value is Date)
				{
					Date d = (Date)_value;
					return (DateTime)d;
				}
				if (_value is Currency)
				{
					return _value.ToString();
				}
				return _value;
			}
			set
			{
				_value = value;
			}
		}
	}
	/// <summary>
	/// One row of a saved search result. RunSavedSearch leaves Alias empty and sets RecID to null
	/// when the key field was not selected.
	/// </summary>
	public class WebServiceBusinessObject
	{
		public string RecID;
		public string Alias;
		public string BusinessObjectName;
		public string TableRef;
		public List<WebServiceFieldValue> FieldValues;
	}

	public class DataLayerUtility
	{

		/// <summary>
		/// Check if the specified saved search exist as regardless of its access right restrictions.
		/// </summary>
		public static bool IsSavedSearchExist(ISessionContext sessionContext, string tableRef, string searchName)
		{
			// True only when GetSavedSearchId returns a non-empty id.
			return !string.IsNullOrEmpty(GetSavedSearchId(sessionContext, tableRef, searchName));
		}

		public static string GetSavedSearchId(ISessionContext sessionContext, string tableRef, string searchName)
		{
			using (var conn = new Connection(sessionContext))
			{
				// Matches on both the owning table and the search name, and takes the first result
				// if several match.
				var savedSearch = Meta.Readonly.GetAllBrief<ISearchMetaData>(
				   sessionContext,
				   r => r.tf["ObjectId"] == tableRef && r.tf["Name"] == searchName, conn)
											.FirstOrDefault();
				if (savedSearch != null)
				{
					// The stored id is parsed as a Guid and rewritten in Guid's default hyphenated
					// lower-case form, so callers get one spelling. An id that is not a Guid
					// throws FormatException.
					var id = new Guid(savedSearch.Id);
					return id.ToString();
				}
				_logger.LogDebug("{ErrorCode}", ErrorCode.RecordNotFound, ConnectionLoggingContext.Get(conn), SM.S._S($"Saved search {searchName} does not exist"));
				// A missing search is logged at debug level and returned as an empty string, not
				// null.
				return "";
			}
		}


		public static IFieldMetaData GetTableField(string tableRef, ISessionContext sessionContext, string fieldname)
		{
			IFieldMetaData gridColumnDef = default;
			ITableMetaData table = MetadataUtils.FindByTableRef<ITableMetaData>(tableRef, sessionContext);
			// Returns default when either the table or the field is not found.
			if (table != default)
			{
				table.Fields.TryGetValue(fieldname, out gridColumnDef);
				return gridColumnDef;
			}
			return default;
		}

		public static List<List<WebServiceBusinessObject>> RunSavedSearch(
			string searchRecId, ISessionContext sessionContext, IList<string> fieldNames
			)
		{
			using (var conn = new Connection(sessionContext))
			{
				var savedSearch = Meta.Readonly.Get<ISearchMetaData>(searchRecId, sessionContext, conn);
				if (savedSearch == null)
				{
					throw new ApplicationException(SM.S._S($"Saved Search with ID {searchRecId} does not exist"));
				}

				// The translation below edits the conditions it receives in place, and it is given
				// the clone's conditions.
				savedSearch = (SearchMetaData)savedSearch.Clone();
				var translatedConditions = GetTranslatedQueryDefinitionV2(savedSearch.SearchConditions, sessionContext, conn);
				ObjectTable objectTable;
				var query = new ObjectQuery(sessionContext, false, PasswordFieldBehavior.UI, null);
				objectTable = query.AddTable(savedSearch.ObjectId);
				DataLayer.MetaData.ObjectQueryHelper.AddSearchInfoToQuery(
					sessionContext, query, objectTable, translatedConditions, objectTable.Table.TableRef,
					null, true, false);
				bool isPrimaryKeyFieldIncluded = false;
				// With no field names, every stored field is selected and its name is appended to
				// fieldNames, so a caller's empty list comes back filled. The key is then taken to
				// be among these fields.
				if (fieldNames == null || fieldNames.Count == 0)
				{
					if (fieldNames == null)
					{
						fieldNames = new List<string>();
					}
					foreach (var field in objectTable.Table.Fields.Values.Where(f => f.Stored))
					{
						fieldNames.Add(field.FieldName);
						query.AddField(objectTable.TableKey, field.FieldName);
					}
					isPrimaryKeyFieldIncluded = true;
				}
				else
				{
					foreach (var field in fieldNames)
					{
						query.AddField(objectTable.TableKey, field);
						// The key field is recognized by a case-insensitive match on its name.
						if (string.Compare(objectTable.Table.PrimaryKeyFieldRef, field, true) == 0)
						{
							isPrimaryKeyFieldIncluded = true;
						}
					}
				}
				// Rows are ordered by key ascending when the key is selected; otherwise Distinct
				// is set on the query instead.
				if (isPrimaryKeyFieldIncluded)
				{
					query.AddOrderBy(r => r.of[objectTable.TableKey, objectTable.Table.PrimaryKeyFieldRef], OrderByDirection.Asc);
				}
				else
				{
					query.Distinct = true;
				}
				query.AddFrsAdminFilterField();
				query.Connection = conn;
				// Each row becomes a one-element list holding one WebServiceBusinessObject, with
				// its field values in fieldNames order.
				return query.Select(
					r => new List<WebServiceBusinessObject>()
					{
						new WebServiceBusinessObject()
						{
							Alias = string.Empty,
							BusinessObjectName = objectTable.Table.DesignerName,
							RecID = isPrimaryKeyFieldIncluded
								? r.of[objectTable, objectTable.Table.PrimaryKeyFieldRef].GetString()
								: default,
							TableRef = objectTable.Table.TableRef,
							FieldValues = (
								from f in fieldNames
								select new WebServiceFieldValue() { Name = f, Value = r.of[objectTable,f].GetValue() }
							).ToList()
						}
					}
				).ToList();
			}
		}

		/// <summary>
		/// Fills display text on each condition in place and returns the same list. Related-object
		/// queries and closing brackets are skipped.
		/// </summary>
		public static List<SearchCondition> GetTranslatedQueryDefinitionV2(List<SearchCondition> conditions, ISessionContext sessionContext, IConnection connection)
		{
			foreach (var condition in conditions)
			{
				if (condition.IsRelatedObjectQuery || condition.IsClosingBracket)
				{
					continue;
				}
				// ObjectId may carry a related table after a dot: T.R gives T's display name
				// followed by .R, and a plain T gives its display name alone.
				var idParts = condition.ObjectId.Split('.');
				var objectId = idParts[0];
				var relatedTable = idParts.Length > 1 ? idParts[1] : string.Empty;

				var table = Meta.Readonly.Get<ITableMetaData>(objectId, sessionContext);
				condition.ObjectDisplay = string.IsNullOrWhiteSpace(relatedTable)
					? table.DisplayName
					: $"{table.DisplayName}.{relatedTable}";
				if (condition.FieldName != default)
				{
					// A field name the table does not know is shown as the raw name.
					condition.FieldDisplay = table.Fields.ContainsKey(condition.FieldName)
					   ? table.Fields[condition.FieldName].DisplayName
					   : condition.FieldName;
					if (condition.RelatedObjects != default)
					{
						foreach (var relatedObject in condition.RelatedObjects)
						{
							// A master object takes the table display name outright. A related
							// object keeps its suffix: "A via B" becomes "display via B", and "A
							// (B)" becomes "display (B)" when the name has exactly one opening
							// bracket.
							if (relatedObject.Style == "master")
							{
								var relatedTableMeta = Meta.Readonly.Get<ITableMetaData>(relatedObject.ObjectId, sessionContext);
								if (relatedTableMeta != default)
									relatedObject.Name = relatedTableMeta.DisplayName;
							}
							else if (relatedObject.Style == "related")
							{
								var relatedTableMeta = Meta.Readonly.Get<ITableMetaData>(relatedObject.ObjectId, sessionContext);
								if (relatedTableMeta != default)
								{
									if (relatedObject.Name.Contains(" via "))
									{
										var parts = relatedObject.Name.Split(new string[] { " via " }, StringSplitOptions.RemoveEmptyEntries);
										relatedObject.Name = SM.S._S("{0} via {1}", relatedTableMeta.DisplayName, parts[1]);
									}
									else
									{
										var parts = relatedObject.Name.Split('(');
										if (parts.Length == 2) // table name is between brackets maybe in other language but unlikely
										{
											relatedObject.Name = relatedTableMeta.DisplayName + " (" + parts[1];
										}
									}
								}
							}
						}
					}
					if (table.ValidatedFields.ContainsKey(condition.FieldName))
					{
						var validatedField = table.ValidatedFields[condition.FieldName];
						var validationListDef = Meta.Readonly.Get<IValidationListDefinition>(validatedField.ValidatorRef, sessionContext, connection);
						var validationListRuntime = MetadataUtils.ValidationListDefinitionToRuntime(validationListDef, sessionContext, connection);
						// Display values are rewritten only when the list is marked Translated,
						// the display text has no $, and the operator is in TranslatedConditions.
						// A null runtime list fails the == true test.
						if (validationListRuntime?.Translated == true && condition.FieldValueDisplay.IndexOf('$') == -1 && TranslatedConditions.Contains(condition.Condition))
						{
							var query = new ObjectQuery(sessionContext, false, PasswordFieldBehavior.UI, null) { Connection = connection };
							var objectTable = query.AddTable(validationListRuntime.TableRef);
							var keyField = query.AddField(objectTable.TableKey, validationListDef.DisplayValue.FieldRef);
							var valueTable = Meta.Readonly.Get<ITableMetaData>(validationListDef.TableRef, sessionContext);
							if (valueTable != default && validationListDef.StoreValue.FieldRef != default)
							{
								var valueTableName = valueTable.TableName;
								var queryFieldName = string.Concat(valueTableName, ".", validationListDef.StoreValue.FieldRef);
								// Equality operators look up the record whose display field equals
								// the shown value. List operators parse FieldValue into an array
								// and match it against the stored-value field, qualified by the
								// value table's name.
								switch (condition.Condition)
								{
									case "=":
									case "!=":
										query.AddWhere(r => r.tf[validationListDef.DisplayValue.FieldRef] == condition.FieldValueDisplay);
										break;
									case "()":
									case "!()":
										var vlist = SearchConditionParser.ParseFieldValueArray(condition.FieldValue);
										query.AddWhere(r => SQLFunctions.In(r.tf[queryFieldName], vlist));
										break;
								}
								// Each matched record's original_of text in FieldValueDisplay is
								// replaced by its of text, one record at a time.
								foreach (var recs in query)
								{
									var oldValue = recs.original_of[keyField].FetchString();
									var repValue = recs.of[keyField].FetchString();
									condition.FieldValueDisplay = condition.FieldValueDisplay.Replace(oldValue, repValue);
								}
							}
						}
					}

				}
			}
			return conditions;
		}
		/// <summary>
		/// Runs the same in-place translation as GetTranslatedQueryDefinitionV2, then returns it as
		/// a JSON string.
		/// </summary>
		public static string GetTranslatedQueryDefinition(List<SearchCondition> conditions, ISessionContext sessionContext, IConnection connection)
		{
			var translatedConditions = GetTranslatedQueryDefinitionV2(conditions, sessionContext, connection);
			return JsonSerializer.Instance.Serialize(translatedConditions);
		}
		/// <summary>
		/// The operators handled by the switch in GetTranslatedQueryDefinitionV2, the only ones
		/// whose shown values it rewrites.
		/// </summary>
		private static readonly HashSet<string> TranslatedConditions = new HashSet<string>() { "=", "!=", "()", "!()" };
		private static readonly LogAccess _logger = new LogAccess();
	}
}

#endregion
