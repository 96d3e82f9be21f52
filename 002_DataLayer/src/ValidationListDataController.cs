/*
 * Builds pick-list data for validated form fields by reading rows of a validation table and
 * turning each row into an array. The array holds the store value, the display value, the record
 * id and the original store value, followed by any extra fields named in the FieldMap.
 * AddValidationListData picks the source for each field: an external script hook, a per-tenant,
 * per-language cache of whole tables that is filtered in memory, or a SQL query that carries the
 * field's condition, row limit and search pattern. Results go into a caller-owned dictionary keyed
 * by field ref, and a shared queryMap lets fields that produce identical SQL point at the first
 * field through SameAs. The MaximumRowsForValidationList setting caps the rows returned, and the
 * value currently on the form is added back when the cap cut it off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Configuration;
using DataLayer.Localization;
using DataLayer.Revisions.R1;
using DataLayer.Scripts;
using DataLayer.Security;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;

using SaaS.Shared;

namespace DataLayer
{
	public static class ValidationListDataController
	{
		/// <summary>
		/// Number of leading slots in every row array: 0 is the store value, 1 the display value, 2
		/// the record id and 3 the original store value. Extra fields start at index 4.
		/// </summary>
		internal const int SYSTEM_FIELDS_COUNT = 4;

		private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new();

		private static readonly LogAccess _logger = new LogAccess();

		public static void AddValidationListData(ITableMetaData table, string fieldRef,
			FieldValidationTable fieldValidationTable, string validationListId, string objectId,
			DataModel masterFormValues, string searchPattern, Dictionary<string, string> queryMap,
			Dictionary<string, ValidationListClientDataContainer> result, ISessionContext sessionContext)
		{
			// Checked before anything else so that a missing definition fails with a named
			// argument, not later inside the metadata lookup.
			if (fieldValidationTable == null)
			{
				throw new ArgumentNullException("fieldValidationTable", "Field validation table metadata is null");
			}

			var validationTableMetaData =
				Meta.Readonly.Get<ITableMetaData>(fieldValidationTable.ValidationTableRef, sessionContext);
			if (validationTableMetaData == null)
			{
				throw new ValidationListException(S._E("Validation table was not found."));
			}

			// External tables either skip the database entirely (not synchronized) or may trigger
			// a refresh first and then continue down the normal query path (synchronized).
			if (validationTableMetaData.IsExternalData)
			{
				// Unsynchronized external data comes only from the script hook. The method returns
				// even when the hook produces nothing, so in that case no entry is added for
				// fieldRef.
				if (!validationTableMetaData.ExternalData.IsSynchronized)
				{
					var validationListClientDataContainer = GetExternalValidationListData(
						table,
						fieldRef,
						fieldValidationTable,
						validationListId,
						validationTableMetaData,
						objectId,
						masterFormValues,
						searchPattern,
						queryMap,
						sessionContext);
					if (validationListClientDataContainer != null)
					{
						result.Add(fieldRef, validationListClientDataContainer);
					}

					return;
				}
				else
				{
					// For synchronized tables, the oldest LastSyncDateTime among the rows this
					// field's condition selects is passed to ScriptUtility, which decides whether
					// a refresh is due.
					if (validationTableMetaData.Fields.ContainsKey("LastSyncDateTime"))
					{
						var lastSyncTableQuery = new ObjectQuery(sessionContext) { ReturnComplexTypes = false };
						var ot = lastSyncTableQuery.AddTable(validationTableMetaData.TableRef);
						// The same condition the pick list would use is applied, so only the rows
						// this field can show are considered when taking the minimum sync time.
						AddValidationListCondition(lastSyncTableQuery, fieldValidationTable, objectId, masterFormValues);
						lastSyncTableQuery.AddExpressionField((qr) => SQLFunctions.Min(qr.tf[ot.TableKey + '.' + "LastSyncDateTime"]), "LastSyncDateTime", ot.TableKey);
						// The external fetch runs here only for its side effect of refreshing the
						// synchronized rows. Execution then falls through to the cached or SQL
						// path below, which reads the refreshed data.
						if (Scripts.ScriptUtility.IsRefreshRequiredForExternalData(sessionContext, null, lastSyncTableQuery))
						{
							//do not use returned value.
							GetExternalValidationListData(
							table,
							fieldRef,
							fieldValidationTable,
							validationListId,
							validationTableMetaData,
							objectId,
							masterFormValues,
							searchPattern,
							queryMap,
							sessionContext);
						}
					}
				}
			}
			// A missing or unparsable UseValidationListCache setting leaves the flag false, which
			// disables the cached path.
			var useValidationListCache = false;
			bool.TryParse(ConfigurationManager.AppSettings["UseValidationListCache"], out useValidationListCache);
			// The in-memory path is used only when the table is marked pure, caching is enabled,
			// the table is not external, there is no row-level security condition, and the user
			// can read every field. Cached rows are shared by all users of a tenant and language,
			// so per-user filtering has to be unnecessary.
			if (validationTableMetaData.PureValidationObject &&
				useValidationListCache &&
				!validationTableMetaData.IsExternalData &&
				Authorization.GetBusinessObjectRowCondition(sessionContext, validationTableMetaData, true) == null &&
				validationTableMetaData.Fields.All(x => Authorization.HasFieldRight(sessionContext, validationTableMetaData.TableRef, x.Value.FieldName, SecurityRight.Read)))
			{
				// The cache can also be used when there is no condition, or when the condition can
				// be evaluated in memory. That requires the form object to be present, no field
				// ref to contain '[', and every ref prefixed "(other)" (7 characters) to name a
				// field whose value the form object carries. Otherwise control drops to the SQL
				// path.
				if (fieldValidationTable.Condition == null ||
					masterFormValues?.Objects != null && masterFormValues.Objects.TryGetValue(objectId, out var objectFormValues) && objectFormValues != null &&
					(fieldValidationTable.Condition.FieldRefs.All(f => f.IndexOf('[') == -1) &&
					 fieldValidationTable.Condition.FieldRefs.All(f => !f.StartsWith("(other)") || objectFormValues.Values.ContainsKey(f.Substring(7)))))
				{
					// An empty string on the form is turned into null here, so an empty field does
					// not force a lookup for a form value.
					var formValue = GetClientFormValue(fieldRef, objectId, masterFormValues);
					var masterFormValueResolver = masterFormValues?.Objects == null
						? null
						: new ObjectFieldResolver(masterFormValues, objectId);
					// Receives the resolved form-value resolver so that the condition can be
					// evaluated row by row against the cached list.
					var cachedData = GetPureValidationListClientData(validationTableMetaData,
						table,
						fieldRef,
						masterFormValueResolver,
						fieldValidationTable,
						formValue,
						searchPattern,
						sessionContext);
					result.Add(fieldRef, cachedData);
					return;
				}
			}

			// This is the fallback for every case not handled above, including synchronized
			// external tables after their refresh check.
			AddValidationListDataInternal(table, fieldRef, fieldValidationTable, objectId, masterFormValues, searchPattern, queryMap,
				result, sessionContext);
		}

		/// <summary>
		/// Drops the cached pure-table lists for the given tables in every language the tenant
		/// supports.
		/// </summary>
		public static void ResetPureValidationListCache(ISessionContext sessionContext, params string[] tableRefs)
		{
			var rules = GetPureValidationListResetCacheRules(sessionContext, tableRefs);
			HeatCacheController.Cache.ResetCache(rules.ToList());
		}

		/// <summary>
		/// Produces one reset rule for each pair of distinct language pack (compared
		/// case-insensitively) and table ref. For example, two cultures sharing one language pack
		/// and three tables give three rules.
		/// </summary>
		public static HeatCacheResetRule[] GetPureValidationListResetCacheRules(ISessionContext sessionContext, params string[] tableRefs)
		{
			return LocalizationCultureRetriever.GetSupportedCultures(sessionContext)
				.Select(c => c.LanguagePack)
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.SelectMany(l => tableRefs.Select(t => new HeatCacheResetRule(new HeatCacheKey(HeatCacheItemType.PureValidationData, sessionContext.ApplicationID(), t) { LanguagePack = l })))
				.ToArray();
		}

		/// <summary>
		/// Reads a field's pick list without applying its condition. When the row cap hides the
		/// given existing store value, that value is fetched separately and placed at the front of
		/// the list.
		/// </summary>
		public static ValidationListClientDataContainer GetValidationListDataWithoutCondition(string tableRef,
			string fieldRef, string searchPattern, string existingStoreValue, ISessionContext sessionContext)
		{
			var tableMetaData = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
			var fieldValidationTable =
				MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(tableMetaData.ValidatedFields[fieldRef],
					sessionContext);
			// Defaults to 100 when the setting is missing or not an integer.
			var maximumRowsForValidationList = ConfigurationManager.AppSettings.Get("MaximumRowsForValidationList");
			if (maximumRowsForValidationList == null ||
				!int.TryParse(maximumRowsForValidationList, out var maximumRowsForValidationList2))
			{
				maximumRowsForValidationList2 = 100;
			}

			var query = CreateValidationListQuery(fieldRef, fieldValidationTable, sessionContext, tableRef,
				out var resultFieldMap,
				out var storeField, out var displayField, out var recIdField, out var fieldMapIndex);
			// One row more than the cap is requested, so that ReadCommonValidationListRecords can
			// see that more rows exist and set More. For example, a cap of 100 gives Top 101.
			query.Top = maximumRowsForValidationList2 + 1;
			if (!string.IsNullOrEmpty(searchPattern))
			{
				query.AddWhere(qr => SQLFunctions.Like(qr.of[displayField], searchPattern));
			}

			var result = new ValidationListClientDataContainer
			{
				AutoSelectSingleValue = fieldValidationTable.AutoSelectSingleValue,
				FieldMap = resultFieldMap,
				Data = []
			};
			// The return value is true when existingStoreValue was found among the rows read, or
			// when nothing was cut off and at least one row came back.
			var formValueIncluded =
				ReadCommonValidationListRecords(result, existingStoreValue, query, storeField, displayField, recIdField,
					maximumRowsForValidationList2, sessionContext);
			// A second query fetches the single row whose store field equals the existing value,
			// so a selected value beyond the cap still appears in the list.
			if (!string.IsNullOrEmpty(existingStoreValue) && !formValueIncluded)
			{
				var formValueQuery = CreateValidationListQuery(fieldRef, fieldValidationTable, sessionContext, tableRef,
					out var resultFieldMap2, out var storeField2,
					out var displayField2, out var recIdField2, out var fieldMapIndex2);
				// The second query is built from scratch rather than by reusing query, which
				// already carries the Top, search filter and connection of the first read.
				formValueQuery.Top = 1;
				formValueQuery.AddWhere(qr => qr.of[storeField2] == (DataValue)existingStoreValue);

				var formValueResult = new ValidationListClientDataContainer
				{
					Data = [],
					FieldMap = resultFieldMap2
				};
				formValueIncluded = ReadCommonValidationListRecords(formValueResult, existingStoreValue, formValueQuery,
					storeField2,
					displayField2, recIdField2, maximumRowsForValidationList2, sessionContext);
				// Whether the list is empty or not, the fetched row ends up at index 0, ahead of
				// the capped rows.
				if (formValueIncluded)
				{
					var firstRow = formValueResult.Data[0];
					if (result.Data.Count == 0)
						result.Data.Add(firstRow);
					else
						result.Data.Insert(0, firstRow);
				}
			}

			return result;
		}

		/// <summary>
		/// Fetches, in two batched calls, the validator definitions for every validated field of
		/// the form's table and then the validation tables they point to. Nothing is returned and
		/// the results are discarded, so the only effect is what those fetches do inside
		/// Meta.Readonly. The method does nothing if the user cannot read the form's table or the
		/// table has no validated fields.
		/// </summary>
		public static void PreFetchValidationListsMetadata(IFormMetaData formMeta, ISessionContext sessionContext)
		{
			if (!Authorization.HasObjectRight(sessionContext, formMeta.TableRef, SecurityRight.Read))
			{
				return;
			}
			var table = Meta.Readonly.Get<ITableMetaData>(formMeta.TableRef, sessionContext);
			if (table?.ValidatedFields == null)
			{
				return;
			}
			// Distinct table refs are passed so that several validators that share one table cause
			// a single fetch.
			var validatorsMeta = Meta.Readonly.GetAll<IValidationListDefinition>(sessionContext, table.ValidatedFields.Values.Select(f => f.ValidatorRef).ToArray());
			Meta.Readonly.GetAll<ITableMetaData>(sessionContext,
				validatorsMeta.Select(v => v.TableRef).Distinct().ToArray());
		}

		/// <summary>
		/// Returns the row array for the validation record with the given RecId, applying the
		/// field's condition against the given form values. It throws unless exactly one row is
		/// read.
		/// </summary>
		public static object[] GetValidationListRecordById(string validationRecId, string mainObjectId,
			ITableMetaData table, string fieldRef, FieldValidationTable fv, DataModel masterFormValues,
			ISessionContext sessionContext)
		{
			const int RESULT_COUNT = 1;
			var map = new Dictionary<string, int>();
			// The initial map allocation is replaced by the out parameter. The map keeps the
			// layout of the returned array consistent with other pick-list reads for this field.
			var q = CreateValidationListQuery(fieldRef, fv, sessionContext, table.TableRef, out map, out var storeField,
				out var displayField, out var recIdField, out var fieldMapIndex);
			AddValidationListCondition(q, fv, mainObjectId, masterFormValues);
			q.AddWhere(qr => qr.of[q.FirstTable, "RecId"] == (DataValue)validationRecId);
			var toReturn = new ValidationListClientDataContainer
			{
				AutoSelectSingleValue = fv.AutoSelectSingleValue,
				FieldMap = map,
				Data = []
			};

			// A cap of 1 with no Top on the query means the first row is kept, and a second row
			// only sets More and ends the read, so Data has at most one entry for distinct store
			// values.
			ReadCommonValidationListRecords(toReturn, null, q, storeField, displayField, recIdField, RESULT_COUNT,
				sessionContext);
			// A record that is missing or filtered out by the condition leaves Data empty, and
			// that case throws.
			if (toReturn.Data.Count != RESULT_COUNT)
			{
				throw new InvalidOperationException("Error retrieving validation list record for the '" + fieldRef +
													"'");
			}

			return toReturn.Data[0];
		}

		/// <summary>
		/// Same lookup by RecId as GetValidationListRecordById, but without the field's condition.
		/// It returns null instead of throwing when no row matches.
		/// </summary>
		public static object[] GetValidationListRecordByIdWithoutCondition(string validationRecId, ITableMetaData table,
			string fieldRef, FieldValidationTable fv, ISessionContext sessionContext)
		{
			const int RESULT_COUNT = 1;
			var map = new Dictionary<string, int>();
			var q = CreateValidationListQuery(fieldRef, fv, sessionContext, table.TableRef, out map, out var storeField,
				out var displayField, out var recIdField, out var fieldMapIndex);
			q.AddWhere(qr => qr.of[q.FirstTable, "RecId"] == (DataValue)validationRecId);
			var toReturn = new ValidationListClientDataContainer
			{
				AutoSelectSingleValue = fv.AutoSelectSingleValue,
				FieldMap = map,
				Data = []
			};

			ReadCommonValidationListRecords(toReturn, null, q, storeField, displayField, recIdField, RESULT_COUNT,
				sessionContext);
			if (toReturn.Data.Count <= 0) return null;
			return toReturn.Data[0];
		}

		/// <summary>
		/// Builds the pick lists for all link-validated and named-validated fields of one form
		/// object. A single queryMap is shared across all fields, so fields whose queries render to
		/// the same SQL reuse the first field's rows through SameAs instead of querying again.
		/// </summary>
		public static Dictionary<string, ValidationListClientDataContainer> GetFormValidationListData(
			string objectId, DataModel masterFormValues,
			Dictionary<string, FieldValidationTable> linkValidationLists,
			Dictionary<string, IValidatedFieldMetaData> namedValidators, ISessionContext sessionContext)
		{
			var validationLists = new SaasDictionary<string, ValidationListClientDataContainer>();
			if (linkValidationLists.Count == 0 && namedValidators.Count == 0)
			{
				return validationLists;
			}

			// The object must be present in masterFormValues. Its table ref selects the table
			// whose validated-field and auto-fill metadata are used.
			var mainObjectRef = masterFormValues.Objects[objectId].TableRef;
			var table = Meta.Readonly.Get<ITableMetaData>(mainObjectRef, sessionContext);
			var queryMap = new SaasDictionary<string, string>();

			foreach (var kv in linkValidationLists)
			{
				AddValidationListData(table, kv.Key, kv.Value,
					null, objectId, masterFormValues, null, queryMap, validationLists, sessionContext);
			}

			// Named validators are converted to a FieldValidationTable first. Only the
			// ValidatedFieldQueryData subtype carries a search pattern.
			foreach (var namedValidator in namedValidators)
			{
				string searchPattern = null;
				if (namedValidator.Value is ValidatedFieldQueryData queryData)
				{
					searchPattern = queryData.SearchPattern;
				}

				var fvt = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(namedValidator.Value, sessionContext);
				AddValidationListData(table, namedValidator.Key, fvt, null, objectId, masterFormValues,
					searchPattern, queryMap,
					validationLists, sessionContext);
			}

			return validationLists;
		}

		/// <summary>
		/// Loads the data model for objectId and then overlays the values from altModel, so unsaved
		/// client-side edits take priority over the stored values.
		/// </summary>
		public static DataModel BuildDataModel(ISessionContext sessionContext, string tableRef, string objectId,
			DataModel altModel)
		{
			var formMetaData = MetadataUtils.FindByTableRef<IFormMetaData>(tableRef, sessionContext, null);
			var dataQuery = new ObjectQuery(sessionContext);
			var formDef = new FormDef(sessionContext, formMetaData, dataQuery);
			var result = new FormServiceResult(objectId, formDef);
			// The FormDef is built over dataQuery before FindAllById runs it, so the form
			// definition shapes what gets loaded.
			var dm = ODB.FindAllById(objectId, dataQuery);
			// The merge is field by field: matching objects get each of their Values and
			// PureValues keys overwritten, and objects the store doesn't have are added as they
			// are.
			if (altModel != null)
			{
				foreach (var obj in altModel.Objects)
				{
					if (dm.Objects.ContainsKey(obj.Key))
					{
						foreach (var val in obj.Value.Values)
						{
							dm.Objects[obj.Key].Values[val.Key] = val.Value;
						}
						foreach (var val in obj.Value.PureValues)
						{
							dm.Objects[obj.Key].PureValues[val.Key] = val.Value;
						}
					}
					else
					{
						dm.Objects.Add(obj.Key, obj.Value);
					}
				}
				// Relationships are merged the same way, per relationship key and then per inner
				// key.
				foreach (var relationship in altModel.ObjectRelationships)
				{
					if (dm.ObjectRelationships.ContainsKey(relationship.Key))
					{
						foreach (var val in relationship.Value)
						{
							dm.ObjectRelationships[relationship.Key][val.Key] = val.Value;
						}
					}
					else
					{
						dm.ObjectRelationships.Add(relationship.Key, relationship.Value);
					}
				}
			}

			return dm;
		}

		/// <summary>
		/// Returns the pick list for a prompt as four-element arrays: store value, display value,
		/// RecId and original store value. The validator is found either by name or through the
		/// field's ValidatorRef.
		/// </summary>
		public static List<Array> GetPromptValidationListData(ISessionContext sessionContext,
			DataModel masterFormValues, string objectId,
			string masterTableRef, string fieldRef, string validatorName, string startWith)
		{
			var validationLists = new SaasDictionary<string, ValidationListClientDataContainer>();
			var table = Meta.Readonly.Get<ITableMetaData>(masterTableRef, sessionContext);
			IValidationListDefinition vlm;
			FieldValidationTable fvt;
			// Without a validator name, the validator is the one whose RecId is the field's
			// ValidatorRef. If the field is not a validated field, that lookup happens before the
			// null check below.
			if (string.IsNullOrEmpty(validatorName))
			{
				var validatorRef = table.ValidatedFields[fieldRef].ValidatorRef;
				vlm = Meta.Readonly.GetAll<IValidationListDefinition>(sessionContext,
						r => r.tf["RecId"] == (DataValue)validatorRef)
					.FirstOrDefault();
			}
			else
			{
				vlm = Meta.Readonly.GetAll<IValidationListDefinition>(sessionContext,
						r => r.tf["Name"] == (DataValue)validatorName)
					.FirstOrDefault();
			}

			// The message shows validatorName even when the lookup was made by the field's
			// ValidatorRef.
			if (vlm == null)
			{
				throw new ValidationListException(S._E("Validation list with name '{0}' doesn't exist", validatorName));
			}

			fvt = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(string.Empty, vlm, sessionContext);
			// startWith becomes a prefix pattern by appending '*'. The SQL path turns '*' into
			// '%', and the cached path turns it into a regular expression. For example, "ab"
			// becomes "ab*".
			AddValidationListData(table, fieldRef, fvt, vlm.Id, objectId, masterFormValues,
				string.IsNullOrEmpty(startWith) ? string.Empty : startWith + "*", new Dictionary<string, string>(), validationLists, sessionContext);

			if (validationLists.Count == 0)
			{
				return [];
			}

			// The call above can add at most one entry, so the first entry is this field's list.
			// Rows are trimmed to the four leading slots.
			IEnumerable<object[]> arrs = validationLists.First().Value.Data.Select(ar => new object[]
				{ar[0], ar[1], ar[2], ar[3]});
			// Without any form context, rows are de-duplicated by original store value, keeping
			// the first row of each group in the order they were read.
			if (masterFormValues == null && string.IsNullOrEmpty(objectId))
			{
				arrs = arrs.GroupBy(ar => ar[3]).Select(x => x.First());
			}

			return arrs.Cast<Array>().ToList();
		}

		/// <summary>
		/// Same as GetPromptValidationListData, except that the value in slots 0 and 3 can come
		/// from another field of the validation table, named by diffFieldName.
		/// </summary>
		public static List<Array> GetStoredPromptValidationListData(ISessionContext sessionContext,
			DataModel masterFormValues, string objectId,
			string masterTableRef, string fieldRef, string validatorName, string startWith, string diffFieldName)
		{
			var validationLists = new SaasDictionary<string, ValidationListClientDataContainer>();
			var table = Meta.Readonly.Get<ITableMetaData>(masterTableRef, sessionContext);
			IValidationListDefinition vlm;
			FieldValidationTable fvt;
			if (string.IsNullOrEmpty(validatorName))
			{
				var validatorRef = table.ValidatedFields[fieldRef].ValidatorRef;
				vlm = Meta.Readonly.GetAll<IValidationListDefinition>(sessionContext,
						r => r.tf["RecId"] == (DataValue)validatorRef)
					.FirstOrDefault();
			}
			else
			{
				vlm = Meta.Readonly.GetAll<IValidationListDefinition>(sessionContext,
						r => r.tf["Name"] == (DataValue)validatorName)
					.FirstOrDefault();
			}

			if (vlm == null)
			{
				throw new ValidationListException(S._E("Validation list with name '{0}' doesn't exist", validatorName));
			}

			fvt = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(string.Empty, vlm, sessionContext);
			AddValidationListData(table, fieldRef, fvt, vlm.Id, objectId, masterFormValues,
				string.IsNullOrEmpty(startWith) ? string.Empty : startWith + "*", new Dictionary<string, string>(), validationLists, sessionContext);

			if (validationLists.Count == 0)
			{
				return [];
			}

			// Slot 0 is used when diffFieldName is empty. Otherwise the field's position is looked
			// up in the list's FieldMap, so the field must be one of the columns read (store,
			// display, RecId or an auto-fill field).
			var valueFieldIndex = string.IsNullOrEmpty(diffFieldName)
				? 0
				: validationLists.First().Value.FieldMap[diffFieldName];

			// For example, with FieldMap {Code:0, Name:1, RecId:2, Category:4} and diffFieldName
			// "Category", each row becomes [Category, Name, RecId, Category].
			IEnumerable<object[]> arrs = validationLists.First().Value.Data.Select(ar => new object[]
				{ar[valueFieldIndex], ar[1], ar[2], ar[valueFieldIndex]});
			if (masterFormValues == null && string.IsNullOrEmpty(objectId))
			{
				arrs = arrs.GroupBy(ar => ar[3]).Select(x => x.First());
			}

			return arrs.Cast<Array>().ToList();
		}

		/// <summary>
		/// Reads every row of a table, optionally filtered by search conditions and a start-with
		/// pattern. Each row is returned as [localized diff value, localized display value, RecId,
		/// pure diff value], ordered by the localized display value.
		/// </summary>
		public static List<Array> GetStoredPromptTableData(ISessionContext sessionContext,
			DataModel masterFormValues, string objectId,
			string masterTableRef, string displayField, string diffFieldName,
			List<SearchCondition> searchCondition = null,
			string startWith = null)
		{
			var vlItems = GetStoredPromptTableData(sessionContext, masterFormValues, objectId, masterTableRef, searchCondition);
			if (!vlItems.Any())
			{
				return [];
			}

			// When no diffFieldName is given, the display field also serves as the value field.
			diffFieldName = string.IsNullOrEmpty(diffFieldName) ? displayField : diffFieldName;
			if (!string.IsNullOrEmpty(startWith))
			{
				var startWithPattern = startWith;
				// A text with no wildcard is treated as a substring match, so "ab" becomes "*ab*".
				// A '%' is accepted as an alternative to '*'.
				if (!startWith.Contains("%") && !startWith.Contains("*"))
				{
					startWithPattern = string.Concat("*", startWith, "*");
				}

				startWithPattern = startWithPattern.Replace('%', '*');
				// The pattern is escaped first, so only '*' (any run) and '?' (one character) act
				// as wildcards, and the match is case-insensitive over the whole string. For
				// example, "a%b" becomes "(?i)^a.*b$".
				var pattern = "(?i)^" + Regex.Escape(startWithPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
				var vlRegex = new Regex(pattern);

				// The display values are ordered before they are filtered, so the surviving rows
				// keep the sorted order.
				return vlItems.OrderBy(x => x.GetLocalizedValue(displayField))
					.Where(ar => vlRegex.IsMatch(ar.GetLocalizedValue(displayField).ToString()))
					.Select(ar => new object[]
					{
						ar.GetLocalizedValue(diffFieldName), ar.GetLocalizedValue(displayField),
						ar.GetLocalizedValue("RecId"), ar.GetPureValue(diffFieldName)
					})
					.Cast<Array>().ToList();
			}

			return vlItems.OrderBy(x => x.GetLocalizedValue(displayField))
				.Select(ar => new object[]
				{
					ar.GetLocalizedValue(diffFieldName), ar.GetLocalizedValue(displayField),
					ar.GetLocalizedValue("RecId"), ar.GetPureValue(diffFieldName)
				})
				.Cast<Array>().ToList();
		}

		/// <summary>
		/// Returns true only when every condition is a fixed, non-related condition, all conditions
		/// share one join rule, and any expression value is either null or a [ValidationList]
		/// reference. No conditions at all count as compatible.
		/// </summary>
		public static bool IsScriptCompatibleConstraint(IReadOnlyList<ISearchCondition> conditions)
		{
			if (conditions == null || conditions.Count == 0)
				return true;

			string joinRule = null;
			foreach (var condition in conditions)
			{
				if (condition.ConditionType != SearchConditionType.Fixed ||
					condition.IsRelatedObjectQuery ||
					condition.IsRelatedObjectCondition)
					return false;

				// All conditions must use same join rule (and or)
				if (string.IsNullOrEmpty(joinRule))
				{
					joinRule = condition.JoinRule;
				}
				else
				{
					if (joinRule != condition.JoinRule)
						return false;
				}

				// A null field value is treated as empty text, so it takes the non-expression
				// branch.
				var value = condition.FieldValue ?? "";
				if (SearchConditionParser.IsExpression(value))
				{
					// The first character and then the outer pair of characters are removed. For
					// example, a value such as "=(null)" leaves "null" to be compared.
					value = value.Trim().Substring(1).TrimStart();
					value = value.Substring(1, value.Length - 2).Trim();
					if (string.Compare(value, "null", ignoreCase: true) != 0 &&
						!value.StartsWith("[ValidationList]", StringComparison.OrdinalIgnoreCase))
					{
						// Cannot compile full expression evaluator
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Looks for the value first among store values, then display values, then original store
		/// values. The comparison uses object.Equals, so for example the integer 5 does not match
		/// the string "5".
		/// </summary>
		public static bool ContainerHasValidationListItem(ValidationListClientDataContainer container, string value)
		{
			var exists = container.Data.Any(r => Equals(r[0], value));
			if (!exists)
				exists = container.Data.Any(r => r.Length > 1 && Equals(r[1], value));

			if (!exists)
				exists = container.Data.Any(r => r.Length > 3 && Equals(r[3], value));

			return exists;
		}

		/// <summary>
		/// Strips a leading "(other)" marker before the lookup. Any exception from FindField is
		/// taken to mean that the field does not exist.
		/// </summary>
		static bool TryFindField(ObjectQuery query, string tableKey, string fieldRef, out ObjectField objectField)
		{
			try
			{
				objectField = query.FindField(tableKey, fieldRef.StartsWith("(other)") ? fieldRef.Substring("(other)".Length) : fieldRef);
			}
			catch
			{
				objectField = null;
			}
			return objectField != null;
		}
		/// <summary>
		/// Builds the SQL query for a field's pick list and returns the resolved store, display and
		/// primary-key fields along with the FieldMap that gives each field's index in the row
		/// arrays. fieldMapIndex comes back as the next free index after the auto-fill fields.
		/// </summary>
		private static ObjectQuery CreateValidationListQuery(string fieldRef,
			FieldValidationTable fieldValidationTable,
			ISessionContext sessionContext, string tableRef, out Dictionary<string, int> resultFieldMap,
			out ObjectField storeField,
			out ObjectField displayField, out ObjectField recIdField, out int fieldMapIndex)
		{
			if (fieldValidationTable == null)
				throw new ArgumentNullException("fieldValidationTable", "FieldValidationTable is null.");
			var query = CreateValidationListQueryInternal(fieldValidationTable, false, sessionContext);
			var tableKey = query.FirstTable.TableKey;
			resultFieldMap = new SaasDictionary<string, int>();

			if (!TryFindField(query, tableKey, fieldValidationTable.StoreFieldRef, out storeField))
				throw new ValidationListException(S._E("Store field '{0}' was not found when building query for validation object '{1}'.", fieldValidationTable.StoreFieldRef, fieldValidationTable.ValidationTableRef));
			if (!TryFindField(query, tableKey, fieldValidationTable.DisplayFieldRef, out displayField))
				throw new ValidationListException(S._E("Display field '{0}' was not found when building query for validation object '{1}'.", fieldValidationTable.DisplayFieldRef, fieldValidationTable.ValidationTableRef));
			if (!TryFindField(query, tableKey, query.FirstTable.Table.PrimaryKeyFieldRef, out recIdField))
				throw new ValidationListException(S._E("Primary key field '{0}' was not found when building query for validation object '{1}'.", query.FirstTable.Table.PrimaryKeyFieldRef, fieldValidationTable.ValidationTableRef));

			// Store, display and primary key take indexes 0, 1 and 2 unless one of them is the
			// same field as an earlier one. In that case its key stays at the first index, and the
			// FieldMap has fewer than three system entries.
			if (!resultFieldMap.ContainsKey(storeField.Field.FieldName))
			{
				resultFieldMap.Add(storeField.Field.FieldName,
					0); // if store field is equal to display field, we'll fall here for the second time and this statement preserves index for store field.
			}

			if (!resultFieldMap.ContainsKey(displayField.Field.FieldName))
			{
				resultFieldMap.Add(displayField.Field.FieldName, 1);
			}

			if (!resultFieldMap.ContainsKey(recIdField.Field.FieldName))
			{
				resultFieldMap.Add(recIdField.Field.FieldName, 2);
			}

			fieldMapIndex = 4; // first 4 indexes are reserved for Store, Display and RecId fields and OriginalStoredValue

			// Fields used by the auto-fill rules of fieldRef on the form's table are added to the
			// query, so those values travel with each row and can fill other form fields.
			if (!string.IsNullOrEmpty(fieldRef))
			{
				var formFieldMeta = Meta.Readonly
					.Get<IRuleMetaData>(tableRef, sessionContext).FilterDisabled(sessionContext);
				var vt = Meta.Readonly.Get<ITableMetaData>(fieldValidationTable.ValidationTableRef, sessionContext);
				// Rules are read from the form table's rule metadata after disabled rules are
				// filtered out.
				if (formFieldMeta.AutoFill.TryGetValue(fieldRef, out var autoFillRules))
				{
					foreach (var rule in autoFillRules)
					{
						foreach (var field in FieldRefOrigin.InOtherOrRelatedRecord(rule.Value.AutoFillExpression))
						{
							// Names in brackets are added without checking the validation table's
							// fields. If one of them is not found, the error is logged and
							// skipped. Plain names must exist in the validation table, and an
							// unknown plain name that still fails rethrows.
							var isNamedVal = field.StartsWith("[");
							var isValidFiled = isNamedVal || vt.Fields.ContainsKey(field);
							try
							{
								if (isValidFiled)
								{
									var af = query.AddField(tableKey, field, null);
									if (af != displayField && af != storeField && af != recIdField &&
										!resultFieldMap.ContainsKey(field))
									{
										resultFieldMap.Add(field, fieldMapIndex);
										fieldMapIndex++;
									}
								}
							}
							catch (ObjectQueryFieldNotFoundException ex)
							{
								// Only bracketed names tolerate a missing field. Any other
								// field-not-found error aborts the query build.
								if (!isNamedVal)
									throw;
								_logger.LogError("DAT-LYR-001200", SubSystemID.DataLayer, LoggingContext.FromHttpContext(sessionContext.GetHttpContext()), ex);
							}
						}
					}
				}
			}

			// When the sort field differs from the store field, an ordering on the store field is
			// added after the sort-field ordering from the inner builder, acting as a tie-breaker.
			// A clone of the field is captured by the lambda.
			if (!string.Equals(fieldValidationTable.StoreFieldRef, fieldValidationTable.SortFieldRef,
					StringComparison.OrdinalIgnoreCase))
			{
				var tempstoreField = storeField.Clone() as ObjectField;
				query.AddOrderBy(qr => qr.of[tempstoreField], fieldValidationTable.SortDirection, true);
				if (storeField.Field.IsLocalizable && !sessionContext.IsDefaultLanguagePack())
				{
					query.AddOrderBy(qr => qr.of[tempstoreField], fieldValidationTable.SortDirection, false);
				}
			}

            // filter records using FrsAdmin clearance.
            ODB.FilterFrsAdmin(query, null);

            return query;
		}

		/// <summary>
		/// Returns the whole pure validation table for the tenant and language, taken from the
		/// shared cache when present and otherwise read and cached for five minutes. A null result
		/// is not cached, so the next call reads the table again.
		/// </summary>
		public static IEnumerable<ValidationListItem> GetPureValidationListData(FieldValidationTable fieldValidationTable,
			ISessionContext sessionContext, IConnection outerConnection = null)
		{
			// The key combines tenant, validation table ref with a trailing '#', and language
			// pack, so each language keeps its own localized values.
			var cacheKey = GetPureValidationListCacheKey(fieldValidationTable, sessionContext);
			_tenantSyncObject.GetOrAdd(sessionContext.ApplicationID(), k => new object());
			var items = HeatCacheController.Cache.GetValue<IEnumerable<ValidationListItem>>(cacheKey);
			if (items == null)
			{
				items = GetPureValidationListDataInternal(fieldValidationTable, sessionContext, outerConnection);
				if (items != null)
				{
					HeatCacheController.Cache.Insert<IEnumerable<ValidationListItem>>(cacheKey, items, _cacheConfig);
				}
			}

			return items;
		}

		/// <summary>
		/// Shared cache settings for pure validation lists, with a five-minute expiration.
		/// </summary>
		static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration
			{ Expiration = TimeSpan.FromMinutes(5) };

		/// <summary>
		/// Reads all fields of the validation table, opening a connection only when none is passed
		/// in, and closing it only in that case.
		/// </summary>
		private static ReadOnlyList<ValidationListItem> GetPureValidationListDataInternal(
			FieldValidationTable fieldValidationTable,
			ISessionContext sessionContext, IConnection outerConnection = null)
		{
			var connection = outerConnection ?? new Connection(sessionContext);
			try
			{
				var query = CreateValidationListQueryInternal(fieldValidationTable, true, sessionContext);
				var result = ReadPureValidationListRecords(query, sessionContext, connection);
				return result;
			}
			finally
			{
				if (outerConnection == null)
				{
					connection.Close();
				}
			}
		}

		/// <summary>
		/// Turns each row into an item holding two name-to-value maps over every field of the first
		/// table: the localized values (of) and the raw stored values (original_of).
		/// </summary>
		private static ReadOnlyList<ValidationListItem> ReadPureValidationListRecords(ObjectQuery query,
			ISessionContext sessionContext, IConnection outerConnection = null)
		{
			var connection = outerConnection ?? new Connection(sessionContext);
			try
			{
				query.Connection = connection;
				// The row projection is wrapped in a ReadOnlyList while the connection is attached
				// to the query.
				return new ReadOnlyList<ValidationListItem>(query.Select(r => new ValidationListItem
				{
					LocalizedValues = new SaasDictionary<string, object>(query.FirstTable.Fields.Keys.ToDictionary(
						f => f,
						f => r.of[query.FirstTable, f].GetValue())),
					PureValues = new SaasDictionary<string, object>(query.FirstTable.Fields.Keys.ToDictionary(
						f => f,
						f => r.original_of[query.FirstTable, f].GetValue()))
				}));
			}
			finally
			{
				// A caller-supplied connection is left open and still attached to the query, and
				// the caller is responsible for closing it.
				if (outerConnection == null)
				{
					connection.Close();
					query.Connection = null;
				}
			}
		}

		/// <summary>
		/// With selectAllFields true, every field of the validation table is selected, which is the
		/// form used for the cached pure lists. Otherwise only store, display, primary key and any
		/// "(other)" condition fields are selected, which is what the SQL path needs.
		/// </summary>
		private static ObjectQuery CreateValidationListQueryInternal(FieldValidationTable fieldValidationTable,
			bool selectAllFields, ISessionContext sessionContext)
		{
			var query = new ObjectQuery(sessionContext){ReturnComplexTypes = true};
			var ot = query.AddTable(fieldValidationTable.ValidationTableRef);
			if (selectAllFields)
			{
				var validationMetadata = Meta.Readonly.Get<ITableMetaData>(fieldValidationTable.ValidationTableRef, sessionContext);
				query.AddFields(ot.TableKey, validationMetadata.Fields.Keys);
			}
			else
			{
				query.AddField(null, fieldValidationTable.StoreFieldRef, ot.TableKey);
				query.AddField(null, fieldValidationTable.DisplayFieldRef, ot.TableKey);
				query.AddField(ot.TableKey, query.FirstTable.Table.PrimaryKeyFieldRef);
				if (fieldValidationTable.Condition != null)
				{
					foreach (var condFieldRef in fieldValidationTable.Condition.FieldRefs.Where(x =>
								 x.StartsWith("(other)")))
					{
						// Condition fields prefixed "(other)" refer to the validation record, so
						// they are selected for the condition to use.
						query.AddField(null, condFieldRef, ot.TableKey);
					}
				}
			}

			// The sort field is added only when AddFieldIfHasViewAccess returns it. Without view
			// access, the list has no ordering of its own from this builder.
			var sortField = query.AddFieldIfHasViewAccess(null, fieldValidationTable.SortFieldRef, ot.TableKey, true);
			if (sortField != null)
			{
				query.AddOrderBy(qr => qr.of[sortField], fieldValidationTable.SortDirection, true);
				// For a localizable field outside the default language pack, a second ordering on
				// the same field is added with the last argument false.
				if (sortField.Field.IsLocalizable && !sessionContext.IsDefaultLanguagePack())
				{
					query.AddOrderBy(qr => qr.of[sortField], fieldValidationTable.SortDirection, false);
				}
			}

			return query;
		}

		private static HeatCacheKey GetPureValidationListCacheKey(FieldValidationTable fieldValidationTable,
			ISessionContext sessionContext)
		{
			return GetPureValidationListCacheKey(sessionContext.ApplicationID(), fieldValidationTable, sessionContext.LanguagePack());
		}

		private static HeatCacheKey GetPureValidationListCacheKey(string tenantId, FieldValidationTable fieldValidationTable,
			string languagePack)
		{
			// The '#' suffix is appended only once, so refs with and without it produce the same
			// key.
			var validationTableRef = fieldValidationTable.ValidationTableRef.EndsWith("#")
				? fieldValidationTable.ValidationTableRef
				: fieldValidationTable.ValidationTableRef + "#";

			var cacheKey = new HeatCacheKey(HeatCacheItemType.PureValidationData, tenantId, validationTableRef) { LanguagePack = languagePack };
			return cacheKey;
		}

		/// <summary>
		/// Returns the form's value for fieldRef on the object, or null when the model, the object,
		/// its values or the key are missing. An empty string also becomes null, so an empty field
		/// is treated as no current value.
		/// </summary>
		private static object GetClientFormValue(string fieldRef, string objectId, DataModel masterFormValues)
		{
			object formValue = null;
			if (masterFormValues?.Objects != null)
			{
				if (masterFormValues.Objects.TryGetValue(objectId, out var objectFormValue))
				{
					if (objectFormValue.Values != null)
					{
						objectFormValue.Values.TryGetValue(fieldRef, out formValue);
						var strFormValue = formValue as string;
						if (strFormValue != null && strFormValue.Length == 0)
							formValue = null;
					}
				}
			}

			return formValue;
		}

		/// <summary>
		/// Reads rows from q into fvData.Data, keeping at most maximumRowsForValidationList rows
		/// (any value of zero or less means no cap) and setting More when there are more. It
		/// returns whether the form's store value was found, or whether the full result fit under
		/// the cap and was not empty.
		/// </summary>
		private static bool ReadCommonValidationListRecords(ValidationListClientDataContainer fvData,
			object formStoreValue, ObjectQuery q, ObjectField storeField, ObjectField displayField,
			ObjectField recIdField, int maximumRowsForValidationList, ISessionContext sessionContext)
		{
			// Distinct is used because store, display and RecId can be the same field. In that
			// case fewer FieldMap entries are system fields, and more of them count as extra
			// fields.
			var systemFields = new[] { storeField.Field.FieldName, displayField.Field.FieldName, recIdField.Field.FieldName }.Distinct();
			var systemFieldCount = systemFields.Count();
			var customFieldsCount = fvData.FieldMap.Count - systemFieldCount;
			// For example, a FieldMap with Store:0, Display:1, RecId:2 and two auto-fill fields
			// has 5 entries, 3 of them system fields. That leaves 2 extra fields, so each array
			// has 4 + 2 = 6 slots.
			var arrLength = SYSTEM_FIELDS_COUNT + customFieldsCount;

			int i = 0;
			// The connection is created here and disposed at the end of the read. The query is
			// left pointing at it afterwards.
			using (var connection = q.Connection = new Connection(sessionContext))
			{
				foreach (var rec in q)
				{
					var arr = new object[arrLength];
					arr[0] = rec.of[storeField].GetValue();
					arr[1] = rec.of[displayField].GetValue();
					arr[2] = rec.of[recIdField].GetValue();
					arr[3] = rec.original_of[storeField].GetValue();
					int index = SYSTEM_FIELDS_COUNT;
					// Extra fields are written from index 4 in the order the FieldMap enumerates
					// them, skipping the system fields.
					foreach (var fm in fvData.FieldMap.Where(fp => !systemFields.Contains(fp.Key)))
					{
						arr[index++] = rec.of[q.FirstTable, fm.Key].GetValue();
					}

					// Rows up to the cap are kept. When one of them matches the form value,
					// formStoreValue is cleared to record that it was found.
					if (i < maximumRowsForValidationList || maximumRowsForValidationList <= 0)
					{
						fvData.Data.Add(arr);
						if (Equals(arr[0], formStoreValue))
							formStoreValue = null;
					}
					else
					{
						// Reaching this row means the cap is exceeded. The read stops here, except
						// that a row carrying the form value is still added first, so that value
						// is not lost.
						fvData.More = true;
						if (!Equals(arr[0], formStoreValue))
							break;
						// Found current form value beyond the returned item count. Adding and stopping.
						fvData.Data.Add(arr);
						formStoreValue = null;
						break;
					}

					i++;
				}
			}

			// When formStoreValue started as null it stays null, so the result is always true in
			// that case.
			return formStoreValue == null || (!fvData.More && fvData.Data.Count > 0);
			/*
			 * Returns true if the return array contains the form value or if
			 * the number of rows is less than the maximum, false if query
			 * was limited. This is used for deciding true value of More.
			 */
		}

		/// <summary>
		/// Adds the field's condition as a WHERE clause, compiling it to SQL. Form-side field refs
		/// resolve against the given form object, and validation-side refs resolve against the
		/// query's first table.
		/// </summary>
		private static void AddValidationListCondition(ObjectQuery q, FieldValidationTable fv, string objectId,
			DataModel masterFormValues)
		{
			if (fv.Condition != null)
			{
				// The condition compiler needs a form object to resolve against. With no model, an
				// empty object of the query's first table is created, using objectId as its
				// RecordId (or an empty string when objectId is null).
				if (masterFormValues == null) // put form values in the context
				{
					masterFormValues = new DataModel();
					var dobj = new DataObject(q.FirstTable.Table) { RecordId = objectId ?? "" };
					masterFormValues.Objects.Add(dobj.RecordId, dobj);
				}

				q.AddWhere(
					ExpressionToSQL.GetSQLExpression<bool>(fv.Condition,
						new ObjectFieldResolver(masterFormValues, objectId),
						new QueryFieldResolver(null, q.FirstTable.TableKey), q.SessionContext));
			}
		}

		/// <summary>
		/// Produces the client container from the cached full table. The field's condition and the
		/// search pattern are applied in memory, the row cap is enforced, and the form value is
		/// added back when the cap hid it.
		/// </summary>
		private static ValidationListClientDataContainer GetPureValidationListClientData(ITableMetaData validationTable,
			ITableMetaData table, string fieldRef, IFieldResolver masterRecordResolver,
			FieldValidationTable fieldValidationTable, object formValue, string searchPattern,
			ISessionContext sessionContext)
		{
			// Follows related-field references until fieldRef names a field on the final table.
			while (RelatedFieldReference.Parse(table, fieldRef, out var rrf, sessionContext))
			{
                fieldRef = rrf.NextFieldRef;
			}

			List<ValidationListItem> vlItemsOriginal, vlItems;
			int maximumRowsForValidationList;
			bool more;
			ValidationListItem firstItem;
			using (var connection = new Connection(sessionContext))
			{
				// The shared connection serves both the cache load and the condition evaluation.
				// The filter is materialized with ToList inside the using block, while the
				// connection is still open.
				vlItemsOriginal = GetPureValidationListData(fieldValidationTable, sessionContext, connection).ToList();
				vlItems = vlItemsOriginal;

				// One evaluation context is reused for every item, and its OtherRecord is switched
				// to each item just before the condition tree is evaluated.
				if (fieldValidationTable.Condition != null && masterRecordResolver != null)
				{
					var ctx = new ExpressionEvalContext(fieldValidationTable.Condition.FieldRefs.ToList(),
						masterRecordResolver, null, null, sessionContext, connection);
					vlItems = vlItems.Where(vl =>
					{
						ctx.OtherRecord = new PureValidationListFieldResolver(vl, validationTable.TableName);
						return (bool)ExpressionEval.GetNodeValue(fieldValidationTable.Condition.Tree, ctx);
					}).ToList();
				}
			}

			// Wildcard handling matches GetStoredPromptTableData: no '*' or '%' means a substring
			// match, and '?' matches one character. The pattern is tested against the localized
			// display value.
			if (!string.IsNullOrEmpty(searchPattern))
			{
				var searchPatternString = searchPattern;
				if (!searchPattern.Contains("%") && !searchPattern.Contains("*"))
				{
					searchPatternString = string.Concat("*", searchPattern, "*");
				}

				searchPatternString = searchPatternString.Replace('%', '*');
				var pattern = "(?i)^" + Regex.Escape(searchPatternString).Replace("\\*", ".*").Replace("\\?", ".") + "$";
				var vlRegex = new Regex(pattern);
				vlItems = vlItems.Where(vl => vlRegex.IsMatch(vl.GetLocalizedValue(fieldValidationTable.DisplayFieldRef).ToString()))
					.ToList();
			}

			// With SkipConstraintCondition set and nothing left, the full cached list is used
			// instead. That discards both the condition and the search pattern.
			if (fieldValidationTable.SkipConstraintCondition && !vlItems.Any())
			{
				vlItems = vlItemsOriginal;
			}

			// Defaults to 100 when the setting is missing or not an integer.
			maximumRowsForValidationList = int.TryParse(ConfigurationManager.AppSettings.Get("MaximumRowsForValidationList"), out maximumRowsForValidationList) ? maximumRowsForValidationList : 100;
			more = vlItems.Count() > maximumRowsForValidationList;
			vlItems = vlItems.Take(maximumRowsForValidationList).ToList(); // avoid cache data alteration

			// When the list was cut and the form value is not in the kept rows, the matching items
			// are added from the unfiltered list. Such an item may not satisfy the condition or
			// search pattern.
			if (formValue != null && !vlItems.Any(vl => formValue.Equals(vl.GetLocalizedValue(fieldValidationTable.StoreFieldRef))) && more)
			{
				vlItems = vlItems.Union(vlItemsOriginal.Where(vl => formValue.Equals(vl.GetLocalizedValue(fieldValidationTable.StoreFieldRef))))
					.ToList(); // avoid cache data alteration
			}

			firstItem = vlItems.FirstOrDefault();

			// FieldMap is taken from the first item, so an empty list has a null FieldMap.
			return new ValidationListClientDataContainer
			{
				FieldMap = firstItem?.PrepareFieldMap(validationTable, fieldValidationTable, sessionContext),
				Data = vlItems.Select(vl => vl.PrepareForClient(validationTable, fieldValidationTable, sessionContext)).ToList(),
				AutoSelectSingleValue = fieldValidationTable.AutoSelectSingleValue,
				More = more
			};
		}

		/// <summary>
		/// SQL-based pick list for a field. Identical queries across fields are shared through
		/// queryMap, a retry without the condition is made when SkipConstraintCondition is set and
		/// nothing matched, and the form's current value is added to the front of the list when it
		/// is missing.
		/// </summary>
		private static void AddValidationListDataInternal(ITableMetaData table, string fieldRef,
			FieldValidationTable fv, string objectId,
			DataModel masterFormValues, string searchPattern, Dictionary<string, string> queryMap,
			Dictionary<string, ValidationListClientDataContainer> result, ISessionContext sessionContext)
		{
			var tableRef = table.TableRef;
			// If the field is a relationship field reference, resolve the table that holds the actual field
			while (RelatedFieldReference.Parse(table, fieldRef, out var rrf, sessionContext))
			{
				fieldRef = rrf.NextFieldRef;
				tableRef = rrf.TableRef;
			}

			// tableRef now names the table holding the resolved field, so auto-fill rules are read
			// from that table.
			var q = CreateValidationListQuery(fieldRef, fv, sessionContext, tableRef, out var map, out var storeField,
				out var displayField, out var recIdField, out var fieldMapIndex);
			// AddValidationListCondition adds nothing when fv has no condition.
			if (masterFormValues != null || fv.Condition != null)
			{
				AddValidationListCondition(q, fv, objectId, masterFormValues);
			}

			// read at most maximumRowsForValidationList items.
			var maximumRowsForValidationListText =
				ConfigurationManager.AppSettings.Get("MaximumRowsForValidationList");
			// If the setting does not parse, no Top is set and the cap stays 0, which
			// ReadCommonValidationListRecords treats as unlimited.
			if (int.TryParse(maximumRowsForValidationListText, out var maximumRowsForValidationList))
			{
				q.Top = maximumRowsForValidationList + 1;
			}

			if (!string.IsNullOrEmpty(searchPattern))
			{
					// User patterns use '*', and SQL LIKE needs '%'.
					searchPattern = searchPattern.Replace('*', '%');
					// A localizable display field outside the default language pack matches when
					// either the localized column or the base column fits the pattern.
					if (!sessionContext.IsDefaultLanguagePack() && displayField.Field.IsLocalizable)
					{
						var localizedDisplayFieldName =
							ObjectTableMap.GetLocalizedFieldNameByFieldAndCulture(displayField.Field.FieldName,
								sessionContext.LanguagePack());
						q.AddWhere(qr => SQLFunctions.Like(qr.tf[string.Format("{0}.{1}", q.FirstTable.TableKey, localizedDisplayFieldName)], searchPattern) || SQLFunctions.Like(qr.of[displayField], searchPattern));
					}
					else
					{
						q.AddWhere(qr => SQLFunctions.Like(qr.of[displayField], searchPattern));
					}
			}

			var toReturn = new ValidationListClientDataContainer
				{ AutoSelectSingleValue = fv.AutoSelectSingleValue };
			var dataContainer = toReturn;
			var formStoreValue = GetClientFormValue(fieldRef, objectId, masterFormValues);
			var onlyStoreValue = formStoreValue == null;
			// The SQL text plus parameter values is the sharing key. Another field in the same
			// call chain that produced the same key already holds these rows in result.
			var querySql = q.ToSQLPlusParamValues();
			// A shared field gets a container with only SameAs set, pointing to the first field's
			// ref. Its form-value check and any insertion below work on that first field's
			// container.
			if (queryMap.TryGetValue(querySql, out var l1))
			{
				toReturn.SameAs = l1;
				dataContainer = result[l1];
				if (formStoreValue != null)
				{
					// For a shared list, the form value counts as present only if some row's store
					// slot equals it.
					onlyStoreValue = dataContainer.Data.Any(arr => Equals(arr[0], formStoreValue));
				}
			}
			else
			{
				queryMap.Add(querySql, fieldRef);
				toReturn.FieldMap = map;
				toReturn.Data = [];
				// The key is recorded before reading, so later fields with the same SQL are
				// pointed here.
				onlyStoreValue = ReadCommonValidationListRecords(toReturn, formStoreValue, q, storeField, displayField,
					recIdField, maximumRowsForValidationList, sessionContext);

				// With SkipConstraintCondition set and no rows, the same query is rebuilt without
				// the condition and read into the same container.
				if (toReturn.Data.Count == 0 && fv.SkipConstraintCondition)
				{
					// The condition is cleared on fv itself, so the form-value query below is also
					// built without it.
					fv.Condition = null;
					var formValueQuery = CreateValidationListQuery(fieldRef, fv, sessionContext,
						tableRef, out map, out storeField, out displayField, out recIdField,
						out fieldMapIndex);
					formValueQuery.Top = q.Top;
					if (!string.IsNullOrEmpty(searchPattern))
					{
						if (!sessionContext.IsDefaultLanguagePack() && displayField.Field.IsLocalizable)
						{
							var localizedDisplayFieldName =
								ObjectTableMap.GetLocalizedFieldNameByFieldAndCulture(displayField.Field.FieldName,
									sessionContext.LanguagePack());
							formValueQuery.AddWhere(qr => SQLFunctions.Like(qr.tf[string.Format("{0}.{1}", formValueQuery.FirstTable.TableKey, localizedDisplayFieldName)], searchPattern) || SQLFunctions.Like(qr.of[displayField], searchPattern));
						}
						else
						{
							formValueQuery.AddWhere(qr => SQLFunctions.Like(qr.of[displayField], searchPattern));
						}
					}

					onlyStoreValue = ReadCommonValidationListRecords(toReturn, formStoreValue, formValueQuery,
						storeField,
						displayField, recIdField, maximumRowsForValidationList, sessionContext);
				}
			}

			// The form value was not among the rows read, so it is fetched directly and placed at
			// index 0.
			if (!onlyStoreValue)
			{
				var formValueQuery = CreateValidationListQuery(fieldRef, fv, sessionContext, tableRef, out map,
					out storeField,
					out displayField, out recIdField, out fieldMapIndex);
				AddValidationListCondition(formValueQuery, fv, objectId, masterFormValues);
				// A currency store value matches on both amount and currency code, with the code
				// read from the currency-code field paired with the store field.
				if (formStoreValue is Currency currencyValue && storeField.Field.DataType == DBDataType.Currency)
				{
					var currencyCodeFieldName = CurrencyController.GetCurrencyCodeFieldName(storeField.Field);
					var currencyCodeField = storeField.ObjectTable.Fields[currencyCodeFieldName];
					formValueQuery.AddWhere(qr =>
						qr.of[storeField] == (DataValue)currencyValue.Value &&
						qr.of[currencyCodeField] == (DataValue)currencyValue.Code);
				}
				else
				{
					formValueQuery.AddWhere(qr => qr.of[storeField] == formStoreValue);
				}

				// A cap of 1 is passed to the read below, and only the first matching row is used.
				formValueQuery.Top = 1;
				var formValueResult = new ValidationListClientDataContainer
					{ FieldMap = dataContainer.FieldMap, Data = new List<object[]>(1) };
				ReadCommonValidationListRecords(formValueResult, formStoreValue, formValueQuery,
					storeField,
					displayField, recIdField, maximumRowsForValidationList, sessionContext);
				if (formValueResult.Data.Count > 0)
				{
					// When the list is shared through SameAs, this changes the container already
					// stored under the first field's ref.
					dataContainer.Data.Insert(0, formValueResult.Data[0]);
				}
			}

			result.Add(fieldRef, toReturn);
		}

		/// <summary>
		/// Builds a container from rows returned by the external-data script hook. Columns are
		/// remapped so that store, display and primary key take slots 0 to 2, the store value is
		/// repeated in slot 3, and every other column follows. It returns null when there is no
		/// hook, no validated field or no definition.
		/// </summary>
		private static ValidationListClientDataContainer GetExternalValidationListData(
			ITableMetaData table, string fieldRef, FieldValidationTable fv, string validationListId,
			ITableMetaData validationTableMetaData, string objectId, DataModel masterFormValues, string searchPattern,
			Dictionary<string, string> queryMap,
			ISessionContext sessionContext)
		{
			if (ScriptUtility.GetExternalPicklistData == null)
			{
				return null;
			}
			IValidationListDefinition validationListDefinition = null;
			// A non-empty fieldRef takes priority: the validator comes from the table's validated
			// field. validationListId is used only when fieldRef is empty.
			if (!string.IsNullOrEmpty(fieldRef))
			{
				if (!table.ValidatedFields.TryGetValue(fieldRef, out var validatedField) || validatedField == null)
				{
					return null;
				}

				validationListDefinition =
					Meta.Readonly.Get<IValidationListDefinition>(validatedField.ValidatorRef, sessionContext);
			}
			else if (!string.IsNullOrEmpty(validationListId))
			{
				validationListDefinition =
					Meta.Readonly.Get<IValidationListDefinition>(validationListId, sessionContext);
			}

			if (validationListDefinition == null)
			{
				return null;
			}

			string sourceTableRef = null;
			SerializableDictionary<string, object> sourceValues = null;
			// The form object's values are copied for the script and keyed by its table. The
			// primary key is filled from objectId when the form does not carry it.
			if (masterFormValues != null &&
				masterFormValues.Objects.TryGetValue(objectId, out var formObject) && formObject != null)
			{
				sourceTableRef = formObject.TableRef;
				sourceValues = new SerializableDictionary<string, object>(formObject.Values);
				if (!sourceValues.ContainsKey(table.PrimaryKeyFieldRef))
					sourceValues.Add(table.PrimaryKeyFieldRef, objectId);
			}

			var validationTable =
				Meta.Readonly.Get<ITableMetaData>(validationListDefinition.TableRef, sessionContext);

			var designerName =
				ScriptUtility.GetScriptId(sessionContext, validationTableMetaData.DesignerName);
			// An external table must have a script bound to its designer name, or the call fails
			// here.
			if (string.IsNullOrEmpty(designerName))
			{
				throw new Exception(S._S("Please associate a script to retrieve external data for '{0}'.", validationTableMetaData.DesignerName));
			}

			var dt = ScriptUtility.GetExternalPicklistData(sessionContext, sessionContext.LanguageId(), designerName,
				sourceTableRef, sourceValues, validationListDefinition.Id, table.TableRef, fieldRef, null);
			ValidationListClientDataContainer result = null;
			if (dt != null)
			{
				if (!dt.Columns.Contains(validationTable.PrimaryKeyFieldRef))
				{
					throw new ValidationListException(S._E("Primary key field '{0}' cannot be found in external data.", validationTable.PrimaryKeyFieldRef));
				}

				if (!dt.Columns.Contains(validationListDefinition.StoreValue.FieldRef))
				{
					throw new ValidationListException(S._E("Store field '{0}' cannot be found in external data.", validationListDefinition.StoreValue.FieldRef));
				}

				if (!dt.Columns.Contains(validationListDefinition.DisplayValue.FieldRef))
				{
					throw new ValidationListException(S._E("Display field '{0}' cannot be found in external data.", validationListDefinition.DisplayValue.FieldRef));
				}

				// The FieldMap mirrors the internal layout. If store and display are the same
				// column, the display key is skipped and the column keeps index 0.
				var map = new SaasDictionary<string, int>();
				if (!map.ContainsKey(validationListDefinition.StoreValue.FieldRef))
				{
					map.Add(validationListDefinition.StoreValue.FieldRef, 0);
				}

				if (!map.ContainsKey(validationListDefinition.DisplayValue.FieldRef))
				{
					map.Add(validationListDefinition.DisplayValue.FieldRef, 1);
				}

				if (!map.ContainsKey(validationTable.PrimaryKeyFieldRef))
				{
					map.Add(validationTable.PrimaryKeyFieldRef, 2);
				}

				// Each entry is the data-table column to copy into that array slot. Slot 3 repeats
				// the store column as the original store value.
				var columnOrdinals = new List<int>
				{
					dt.Columns[validationListDefinition.StoreValue.FieldRef].Ordinal,
					dt.Columns[validationListDefinition.DisplayValue.FieldRef].Ordinal,
					dt.Columns[validationTable.PrimaryKeyFieldRef].Ordinal,
					dt.Columns[validationListDefinition.StoreValue.FieldRef].Ordinal
				};

				// Each remaining column gets the next slot. For example, with columns Id, Code,
				// Name, Extra and store Code, display Name, pk Id, Extra maps to 4 and the
				// ordinals become [1, 2, 0, 1, 3].
				for (var i = 0; i < dt.Columns.Count; i++)
				{
					if (!map.ContainsKey(dt.Columns[i].ColumnName))
					{
						map.Add(dt.Columns[i].ColumnName, columnOrdinals.Count);
						columnOrdinals.Add(dt.Columns[i].Ordinal);
					}
				}


				result = new ValidationListClientDataContainer()
				{
					AutoSelectSingleValue = fv.AutoSelectSingleValue,
					FieldMap = map,
					Data = new()
				};
				for (var i = 0; i < dt.Rows.Count; i++)
				{
					var row = dt.Rows[i];
					var arr = new object[columnOrdinals.Count];
					for (var c = 0; c < columnOrdinals.Count; c++)
					{
						arr[c] = row[columnOrdinals[c]];
					}

					result.Data.Add(arr);
				}
			}

			return result;
		}

		#region StoredTableLookup

		/// <summary>
		/// Builds a query over every field of the named table. Search conditions are turned into
		/// expression metadata, transposed, and compiled to SQL against the given form values.
		/// </summary>
		private static ObjectQuery CreateStoredPromptTableQuery(
			ISessionContext sessionContext, DataModel masterFormValues, string objectId,
			string tableName, List<SearchCondition> searchCondition)
		{
			var query = new ObjectQuery(sessionContext){ReturnComplexTypes = true};
			var ot = query.AddTable(tableName);
			var fields = Meta.Readonly.Get<ITableMetaData>(tableName, sessionContext);
			query.AddFields(ot.TableKey, fields.Fields.Keys);
			if (searchCondition != null && searchCondition.Count > 0)
			{
				// As in AddValidationListCondition, an empty placeholder object stands in when
				// there is no form model, so the compiler has a record to resolve against.
				if (masterFormValues == null) // put form values in the context
				{
					masterFormValues = new DataModel();
					var dobj = new DataObject(query.FirstTable.Table) { RecordId = objectId ?? "" };
					masterFormValues.Objects.Add(dobj.RecordId, dobj);
				}

				// This connection serves only the condition conversion and is disposed when the
				// method returns.
				using var conditionConnection = new Connection(sessionContext);
				var expressionMetaData = SearchConditionParser
					.ValidationListConditionToExpressionMetaData(searchCondition, tableName, sessionContext,
						conditionConnection);
				expressionMetaData = MetadataUtils.TransposeExpressionMetaData(expressionMetaData);
				query.AddWhere(
					ExpressionToSQL.GetSQLExpression<bool>(expressionMetaData,
						new ObjectFieldResolver(masterFormValues, objectId),
						new QueryFieldResolver(null, query.FirstTable.TableKey), query.SessionContext));
			}

			return query;
		}

		/// <summary>
		/// Reads the filtered table rows as items with localized and pure values, using one
		/// connection that is always closed afterwards.
		/// </summary>
		private static IEnumerable<ValidationListItem> GetStoredPromptTableData(ISessionContext sessionContext,
			DataModel masterFormValues, string objectId,
			string tableName, List<SearchCondition> searchCondition)
		{
			var connection = new Connection(sessionContext);
			try
			{
				var query = CreateStoredPromptTableQuery(sessionContext, masterFormValues, objectId, tableName,
					searchCondition);
				// The connection is passed in, so ReadPureValidationListRecords leaves it open and
				// the finally block below closes it.
				var result = ReadPureValidationListRecords(query, sessionContext, connection);
				return result;
			}
			finally
			{
				connection.Close();
			}
		}
		#endregion
	}
}
