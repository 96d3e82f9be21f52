/*
 * Resolves field values of one referenced record by querying the database, caching each value by
 * its localized field name so repeat reads skip the query. The record is found by its Id or, when
 * the Id is null, by the Condition of an AbsoluteObjectReference; in that case the record id that
 * was found is cached under the primary key field name. Language qualifiers become a language pack
 * that picks both the cache key and the query language, while Neutral reads query with the
 * session's default language pack. It also builds validated-field descriptions from table and
 * validator metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DataLayer.Localization;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.AbsoluteReferences
{
	/// <summary>
	/// Resolver for AbsoluteObjectReference that pull values from database.
	/// </summary>
	internal class DatabaseFieldResolver : IQualifiedFieldResolver
	{
		private ObjectReference objectReference;
		/// <summary>
		/// May be null; GetValue then opens a temporary Connection for each query and sets this
		/// field back to null afterwards.
		/// </summary>
		private IConnection connection;
		private ISessionContext sessionContext;
		/// <summary>
		/// Case-insensitive cache of values keyed by localized field name; the entry under the
		/// primary key name holds the record id.
		/// </summary>
		private Dictionary<string, object> fieldValues;
		/// <summary>
		/// Filled lazily from the table metadata of objectReference, which this instance never
		/// replaces.
		/// </summary>
		private string pkFieldName;

		public DatabaseFieldResolver(ObjectReference objectReference, IConnection connection, ISessionContext sessionContext)
		{
			this.objectReference = objectReference;
			this.connection = connection;
			this.sessionContext = sessionContext;
			this.fieldValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

			if (objectReference.Id != null)
			{
				// Make sure to add the record ID to cached values, to avoid querying
				// DB for Record ID field. Add with PK in case record's PK is something else than RecId.
				string pkFieldName = GetPrimaryKeyFieldName(objectReference.TableRef, connection, sessionContext);
				// Seeding the Id here lets a later GetValue for the primary key field return from
				// the cache without a query.
				fieldValues[pkFieldName] = objectReference.Id;
			}
		}

		private string GetPrimaryKeyFieldName(string tableRef, IConnection connection, ISessionContext sessionContext)
		{
			// Only the first call reads table metadata; later calls return the stored name.
			if (this.pkFieldName == null)
			{
				ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext, connection);
				this.pkFieldName = tableMeta.PrimaryKeyFieldRef;
			}
			return this.pkFieldName;
		}

		public object GetValue(string field, ExpressionEvals expressionEvals = null)
		{
			return GetValue(field, ObjectFieldQualifier.Current, expressionEvals);
		}

		public object GetValue(string field, ISelectorQualifier qualifier, ExpressionEvals expressionEvals = null)
		{
			// Neutral reads skip locale resolution and leave languagePack null, so the cache key
			// is the plain field name.
			bool neutralValue = (qualifier.Qualifier == SelectorQualifierType.Neutral);
			string fieldName = field;
			string languagePack = null;

			// GetLocaleQualifier returns null for non-Language qualifiers and for the session's
			// own languages, otherwise a language pack; it throws when no supported culture
			// matches.
			if (!neutralValue)
			{
				// Ignores other qualifiers than LanguagePack for now.
				// SelectorQualifierType.Neutral is hard-coded in here for now; should really be deduced and checked from MD properly.
				languagePack = ObjectTransactionResolverProvider.GetLocaleQualifier(qualifier, sessionContext);
			}

			// Combined with locale.
			field = GetLocalizedFieldName(fieldName, languagePack, sessionContext);

			object result;
			// The cache is keyed by the localized name, while the query below receives the plain
			// fieldName together with languagePack.
			if (fieldValues.TryGetValue(field, out result) == true)
			{
				return result;
			}

			// Tracks whether this call owns the connection, so only a connection created here is
			// disposed in finally.
			bool disposeConnection = (connection == null);
			if (disposeConnection)
			{
				connection = new Connection(sessionContext);
			}
			try
			{
				string recId = objectReference.Id;
				MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode filter = null;
				var absReference = objectReference as AbsoluteObjectReference;
				if (absReference != null)
				{
					filter = absReference.Condition;
				}

				FieldResult fieldResult;

				// The database is read for an existing record id or whenever a condition exists; a
				// new record id without a condition yields a null value and keeps its id.
				if (!DataModel.IsNewRecordId(recId)
					|| filter != null)
				{
					fieldResult = GetObjectFieldValue(objectReference.TableRef, recId, filter, fieldName, languagePack, neutralValue, connection, sessionContext);
				}
				else
				{
					// No point of going to database for something that is new anyway.
					fieldResult = new FieldResult(recId, null);
				}

				// Null results are cached too, since TryGetValue finds the entry, so an empty
				// lookup is not repeated for this key.
				fieldValues[field] = fieldResult.Value;

				if (objectReference.Id == null)
				{
					// Where condition resolved the recId, update the cached recId.
					string pkFieldName = GetPrimaryKeyFieldName(objectReference.TableRef, connection, sessionContext);
					fieldValues[pkFieldName] = fieldResult.RecId;
				}
				return fieldResult.Value;
			}
			finally
			{
				if (disposeConnection)
				{
					connection.Dispose();
					// Clearing the field makes the next uncached read create and dispose its own
					// connection again.
					connection = null;
				}
			}
		}

		private static FieldResult GetObjectFieldValue(string tableRef, string recId, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode whereCondition, string fieldName, string languagePack, bool neutralValue, IConnection connection, ISessionContext sessionContext)
		{
			string useLanguagePack;
			if (neutralValue)
			{
				// Use default language pack for database queries, since data is stored in database in that language pack. For some reason querying NeutralValues using LanguagePack function does not work here, so need to be done like this.
				useLanguagePack = sessionContext.DefaultLanguagePack();
			}
			else
			{
				useLanguagePack = languagePack;
			}

			// From GetValue, languagePack is null whenever neutralValue is true, so the default
			// pack is used then; otherwise languagePack is passed as given, possibly null.
			var query = new ObjectQuery(sessionContext, true, PasswordFieldBehavior.UI, languagePack ?? useLanguagePack) { Connection = connection };
			query.ReturnComplexTypes = true; // Fetch complex fields as Record instances.
			var ot = query.AddTable(tableRef);
			if (recId == null)
			{
				// Need the RecId value usually when the key is resolved using expression.
				query.AddField(ot.TableKey, ot.Table.PrimaryKeyFieldRef);
			}
			query.AddField(ot.TableKey, fieldName);

			// Either primary key equality or the converted condition becomes the filter; with
			// neither an id nor a condition the method throws.
			if (recId != null)
			{
				string localRecId = recId;
				query.AddWhere((Record r) => (r.of[ot, ot.Table.PrimaryKeyFieldRef]) == (DataValue)localRecId);
			}
			else
			{
				if (whereCondition == null)
				{
					throw new ArgumentException("Non-null condition expected.");
				}

				// The condition node is wrapped in an ExpressionMetaData so ExpressionToSQL can
				// turn it into a SQL filter on the query's first table.
				var formula = new MetaDataDefinition.Revisions.R1.ExpressionMetaData() { Tree = (MetaDataDefinition.Revisions.R1.ExpressionMetaData.ExpressionNode)whereCondition };

				var contextTable = query.FirstTable;
				var queryFieldResolver = new QueryFieldResolver(null, contextTable.TableKey);
				query.AddWhere(ExpressionToSQL.GetSQLExpression<bool>(formula, queryFieldResolver, null, sessionContext), false);
			}
			// At most one row is allowed: a second row throws, and no row leaves the value null
			// and recId as passed in.
			bool firstRecord = true;
			object fieldValue = null;
			foreach (var record in query)
			{
				if (firstRecord == false)
				{
					throw new InvalidOperationException("Multiple records returned.");
				}

				// Remember neutral value check above.
				fieldValue = record.of[ot.TableKey, fieldName].GetValue();
				if (recId == null)
				{
					recId = record.of[ot, ot.Table.PrimaryKeyFieldRef].GetString();
				}
				firstRecord = false;
			}
			return new FieldResult(recId, fieldValue);
		}

		/// <summary>
		/// Example: a null or empty pack, or the session's own LanguagePack, returns fieldName
		/// unchanged; any other pack gives LocalizationUtils.GetLocalizedColumnName(fieldName,
		/// pack).
		/// </summary>
		private static string GetLocalizedFieldName(string fieldName, string languagePack, ISessionContext sessionContext)
		{
			// Default fall through values for locale/language pack.
			if (string.IsNullOrEmpty(languagePack) || string.Equals(languagePack, sessionContext.LanguagePack()))
			{
				return fieldName;
			}
			return LocalizationUtils.GetLocalizedColumnName(fieldName, languagePack);
		}

		public Expression ToSQLExpression(string fieldRef, ParameterExpression lambdaParam)
		{
			throw new NotImplementedException("Resolver is not designed to be used in SQL generation context");
		}

		/// <summary>
		/// Shares the GetValue cache; Convert.ToString turns a null value into an empty string.
		/// </summary>
		public string GetStringValue(string fieldRef, ExpressionEvals expressionEvals)
		{
			return Convert.ToString(GetValue(fieldRef, ObjectFieldQualifier.Current, expressionEvals));
		}

		private string GetFieldName(string fieldRef, IEnumerable<ISelectorQualifier> qualifiers)
		{
			foreach (var qualifier in qualifiers)
			{
				if (qualifier.Qualifier == SelectorQualifierType.Language)
				{
					// Should support only one argument for language qualifier.
					return LocalizationUtils.GetLocalizedColumnName(fieldRef, Convert.ToString(qualifier.Arguments.First()));
				}
			}
			return fieldRef;
		}

		public string TableKey
		{
			get { return this.objectReference.TableRef; }
		}

		public string Id
		{
			get { return this.objectReference.Id; }
		}

		public SelectorQualifierType SupportedQualifiers
		{
			// GetValue treats Original and Current alike: neither yields a language pack, so both
			// read the session-language value.
			get { return SelectorQualifierType.Language | SelectorQualifierType.Original | SelectorQualifierType.Current | SelectorQualifierType.Neutral; }
		}

		public ObjectReference ObjectReference
		{
			get { return this.objectReference; }
		}

		public ValidatedFieldInfo GetValidatedField(string fieldRef)
		{
			ObjectReference objRef = this.objectReference;
			return GetValidatedField(fieldRef, objRef, this.sessionContext, this.connection);
		}

		internal static ValidatedFieldInfo GetValidatedField(string fieldRef, ObjectReference reference, ISessionContext sessionContext, IConnection connection)
		{
			var tableMeta = Meta.Readonly.Get<ITableMetaData>(reference.TableRef, sessionContext, connection);
			return GetValidatedField(fieldRef, tableMeta, sessionContext);
		}

		/// <summary>
		/// Returns null when the field is not in the table's ValidatedFields; otherwise combines
		/// the validated id field with the validator list's store field, display field and table.
		/// </summary>
		internal static ValidatedFieldInfo GetValidatedField(string fieldRef, ITableMetaData tableMeta, ISessionContext sessionContext, IConnection connection = null)
		{
			IValidatedFieldMetaData validation;
			if (!tableMeta.ValidatedFields.TryGetValue(fieldRef, out validation))
			{
				return null;
			}

			var validatorMetadata = Meta.Readonly.Get<IValidationListDefinition>(validation.ValidatorRef, sessionContext);

			return new ValidatedFieldInfo()
			{
				ValidatedIdFieldRef = validation.ValidatedIdFieldRef,
				ValidationStoreFieldRef = validatorMetadata.StoreValue.FieldRef,
				ValidationDisplayFieldRef = validatorMetadata.DisplayValue.FieldRef,
				ValidationTableRef = validatorMetadata.TableRef,
			};
		}

		/// <summary>
		/// Carries the record id with the value so a condition-based lookup can report which record
		/// it found.
		/// </summary>
		private class FieldResult
		{
			public readonly string RecId;
			public readonly object Value;

			public FieldResult(string recId, object fieldValue)
			{
				this.RecId = recId;
				this.Value = fieldValue;
			}
		}

		public MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData GetFieldMetaData(string fieldRef)
		{
			return null;
		}
	}
}
