/*
 * Shared base for single-table inserts and updates that builds its InsertUpdate statement one
 * field at a time. SetValue checks that the field exists in the first table's metadata and that
 * the role has the field right. It then converts the value by data type: passwords are hashed,
 * secure fields encrypted, currency split into an amount plus a "_Currency" column, dates
 * converted, text normalized or truncated. The result is written under a column name that may
 * carry a culture suffix. Subclasses call Execute here first, then add their own checks and run
 * the statement.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using DataLayer;
using DataLayer.BAL.ValidationRules;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.Modifying;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Extensions;
using ServiceManager.Logging;

namespace DataLayer
{
	public abstract class ObjectInsertUpdate : ObjectTableMap
	{
		private static readonly LogAccess _logger = new LogAccess();
		/// <summary>
		/// Receives every converted value. Subclasses pass in Insert or Update and cast back to
		/// Update when adding where clauses.
		/// </summary>
		protected InsertUpdate m_statement;

		protected ObjectInsertUpdate(ISessionContext               context, InsertUpdate statement)
			: base(context, PasswordFieldBehavior.UI)
		{
			m_statement = statement;
		}

		protected override void AddRowAccessWhere(ObjectTable ot, bool  useOuterJoin,
			int                                                         iterations = 0,
			bool                                                        localValueForRowAccessExpression = true)
		{
			// do nothing:
			// don't add rowAccess expression
		}

		/// <summary>
		/// Called first by subclasses so the constraint-exception flag reaches the statement before
		/// it runs.
		/// </summary>
		public override void               Execute()
		{
			m_statement.IsCallerHandlingSqlConstraintExceptions = IsCallerHandlingSqlConstraintExceptions;
		}

		public override void          SetValue(string fieldName, object value, string culture = null, bool ignorePasswords = false)
		{
			IFieldMetaData md;
			// Names are matched only against the first table's fields, so an unknown name fails
			// before any right check.
			if (!FirstTable.Table.Fields.TryGetValue(fieldName, out md))
				throw new Exception(S._S("ObjectInsertUpdate: field {0} not found in table {1}", fieldName,
					FirstTable.Table.TableRef));

			// This is an exact type comparison, so only ObjectInsert itself gets the insert rule.
			// That rule checks Write and InsertOnly and skips null values. Every other subclass
			// needs Write for every value, null included.
			if (GetType() == typeof(ObjectInsert))
			{
				if (value!=null &&  !Security.Authorization.HasFieldRight(m_session, FirstTable.Table.TableRef, fieldName,
					SecurityRight.Write, SecurityRight.InsertOnly))
					throw new Exceptions.InsufficientRightsException(S._E("Role {0} does not have rights to update field {1} in object {2}.",
						m_session.CurrentRole(), fieldName, FirstTable.Table.TableRef).SetLocalized());
			}
			else if (!Security.Authorization.HasFieldRight(m_session, FirstTable.Table.TableRef, fieldName,
				SecurityRight.Write, SecurityRight.Write))
				throw new Exceptions.InsufficientRightsException(S._E("Role {0} does not have rights to update field {1} in object {2}.",
					m_session.CurrentRole(), fieldName, FirstTable.Table.TableRef).SetLocalized());


			if (value != null)
				switch (md.DataType)
				{
					case DBDataType.password:
						// With ignorePasswords the value is stored as given, with no policy check
						// or hashing.
						if (ignorePasswords)
							break;
						if (!(value is string))
							throw new Exception(S._S("ObjectInsertUpdate: only string value can be assigned to password field"));

						// Check if the password meets complexity requirements
						if (md.ComputeHash)
						{
							// The policy is read from the database on each call and applies only
							// to hashed password fields. Unhashed password values are stored as
							// plain strings.
							var passwordPolicy = Security.Password.PasswordPolicy.ReadFromDB(m_session);
								
							if (!passwordPolicy.DoesPasswordMeetRequirements(value.ToString()))
								throw new Exception(S._S("ObjectInsertUpdate: {0}",	passwordPolicy.GetErrorMessage(value.ToString())));
						}
						
						// The hash algorithm is chosen per application and table, and the salted
						// result replaces the plain text.
						value = md.ComputeHash ? PasswordField.CreateSaltedPassword(TenantUtility.GetPasswordHashAlgorithm(SessionContext.ApplicationID(),
							FirstTable.Table.TableName), (string)value) : value;
						break;
					case DBDataType.secure:
						if (!(value is string))
							throw new Exception(S._S(
								"ObjectInsertUpdate: only string value can be assigned to secured field"));
						try
						{
							IFieldEncryptionMetaData rule = null;

							// A group member table with no encryption rule of its own for the
							// field uses its base table's rule.
							if (FirstTable.Table.IsGroupMember() && !FirstTable.Table.FieldsEncryption.ContainsKey(fieldName))
							{
								// groupmember table inherits the encryption settings from its base table
								string           baseTableRef;
								baseTableRef = FirstTable.Table.GroupBaseTableRef();
								var baseTable = Meta.Readonly.Get<ITableMetaData>(baseTableRef, m_session);
								rule         = baseTable.FieldsEncryption[fieldName];
							}
							else
								rule = FirstTable.Table.FieldsEncryption[fieldName];

							var keyobj = SymmetricKey.GetByEncryptionKeyFieldEncryptionRule(rule, m_session);
							value = SecuredField.EncryptString((string)value, keyobj);
						}
						catch
						{
							// Any failure in rule lookup, key retrieval or encryption is reported
							// with this single message, and the underlying exception is not kept.
							throw new Exception(S._S("There is no connection to get the secure key"));
						}

						break;
					
					case DBDataType.securedString:
					{
						if (!(value is string v))
							throw new Exception(S._S(
								"ObjectInsertUpdate: only string value can be assigned to secured field"));

						try
						{
							// Encryption is delegated to the central config service, keyed by
							// application ID. Any failure there produces the same no-connection
							// message.
							value = ServiceManager.Service.Common.ServiceFactory
								.GetService<CentralConfig.Contract.IConfigServiceAPI>()
								.Encrypt(v, m_session.ApplicationID());
						}
						catch
						{
							throw new Exception(S._S("There is no connection to get the secure key"));
						}

						break;
					}
					
					case DBDataType.date:
						// The value is converted to the Date type first and then cast to DateTime
						// for the statement. A null conversion result is stored as null.
						value = DataLayer.DBDataTypeConversion.ConvertValueToType(DBDataType.date, value, () => CurrencyController.DefaultCurrencyDelegate.Invoke(m_session), m_session);
						if (value == null) break;
						value = (DateTime)(Date)value;
						break;
					case DBDataType.currency:
						// A dictionary with "Code" and "Value" entries writes Code to the
						// companion column fieldName_Currency and keeps Value. Other input is
						// converted to Currency and split the same way. The companion column goes
						// straight to the statement, with no culture suffix and no right check of
						// its own.
						if (value is System.Collections.IDictionary dict)
						{
							m_statement.SetValue(fieldName + "_Currency", dict["Code"]);
							value = dict["Value"];
						}
						else
						{
							value = DataLayer.DBDataTypeConversion.ConvertValueToType(DBDataType.currency, value, () => CurrencyController.DefaultCurrencyDelegate.Invoke(m_session), m_session);
							if (value == null) break;
							var curval = (MetaDataDefinition.Revisions.R1.Currency)value;
							m_statement.SetValue(fieldName + "_Currency", curval.Code);
							value = curval.Value;
						}
						break;
					case DBDataType.htmlText:
						// Plain text is converted to HTML. A non-string value makes this cast
						// throw.
						value = Html.HtmlHelper.ConvertTextToHtml((string)value, out _);
						break;
					default:
						if (DBDataTypeConversion.IsStringType(md.DataType) && value is string)
							value = DBDataTypeConversion.HalfNormalizeCRLF((string)value);
						// Example: a stored limited string field of length 10 receives a
						// 14-character value. The error is logged, then thrown unless the session
						// allows silent truncation, in which case the first 10 characters are
						// kept. Temporary foreign key ids are exempt from the check.
						if (md.Stored && DBDataTypeConversion.IsLimitedStringType(md.DataType) && value is string sval)
							if (!string.IsNullOrEmpty(sval) && sval.Length > md.Length && !DataModel.IsTemporaryForeignKeyId(FirstTable.Table, md, sval))
							{
								var dataTruncationException = new DataTruncationException(S._E("The length of field {0}.{1} value is {2} characters, which exceeds the maximum allocated in field definition ({3} characters). The value cannot be stored in database.",
									FirstTable.Table.DesignerName, fieldName, sval.Length, md.Length));
								_logger.LogError("DAT-LYR-000852", SubSystemID.DataAccessLayer, new LoggingContext(m_session.ApplicationID()), dataTruncationException);
								if (!ODB.IsTextFieldValueSilentlyTruncated(m_session))
									throw dataTruncationException;
								value = sval.Substring(0, md.Length);
							}
						// Long string types store the text form of the value, whatever its type.
						if (DBDataTypeConversion.IsLongStringType(md.DataType) && value != null)
							value = value.ToString();
						// An empty string given to a number field is stored as null.
						if (DBDataTypeConversion.IsNumberType(md.DataType) && value is string numberText && string.IsNullOrEmpty(numberText))
							value = null;
						break;
				}
			
			var localizedFieldName = BuildLocalizedFieldName(fieldName, culture);
			m_statement.SetValue(localizedFieldName, value);
		}

		public string BuildLocalizedFieldName(string fieldName, string culture)
		{
			if (!string.IsNullOrEmpty(culture))
			{
				// Hyphens become underscores, so field Title with culture en-US is written to
				// column Title_en_US.
				return $"{fieldName}_{culture.Replace('-', '_')}";
			}

			return fieldName;
		}
		
		/// <summary>
		/// Assigns an SQL expression instead of a value. The same insert/update rights split
		/// applies, but no type conversion runs and password fields are refused.
		/// </summary>
		public void SetValue(string fieldName, Expression<Func<Record, DataValue>> expression)
		{
			if (GetType() == typeof(ObjectInsert))
			{
				if (!Security.Authorization.HasFieldRight(m_session, FirstTable.Table.TableRef, fieldName,
					SecurityRight.Write, SecurityRight.InsertOnly))
					throw new Exception(S._S("ObjectInsertUpdate: role {0} has no rights to write field {1} table {2}",
						m_session.CurrentRole(), fieldName, FirstTable.Table.TableRef));
			}
			else
			{
				if (!Security.Authorization.HasFieldRight(m_session, FirstTable.Table.TableRef, fieldName,
						SecurityRight.Write, SecurityRight.Write))
					throw new Exception(S._S("ObjectInsertUpdate: role {0} has no rights to update field {1} table {2}",
						m_session.CurrentRole(), fieldName, FirstTable.Table.TableRef));
			}

			if (FirstTable.Table.Fields[fieldName].DataType == DBDataType.password)
				throw new Exception(S._S("ObjectUpdate: assigning SQL expressions to password fields is not supported"));

			m_statement.SetValue(fieldName, expression);
		}

		/// <summary>
		/// Both delegate to the statement, so reads see exactly what SetValue wrote, including
		/// converted values and companion columns.
		/// </summary>
		public override System.Collections.Generic.IDictionary<string, object> Values => m_statement.Values;
		public override IConnection Connection
		{
			get => m_statement.Connection;
			set => m_statement.Connection = value;
		}


		protected override FindStatus RequestRelatedTableInternal(
			string         tableKey,
			ObjectTable    parentTable,
			RelatedTableSpecifier rt,
			QueryJoinKind  joinKind,
			out ObjectTable        outTable,
			ref RequestedJoins     requestedJoins,
			IExpressionMetaData    additionalCondition)
		{
			// Inserts and updates work on a single table, so any request for a joined table
			// throws.
			throw new Exception(S._S("Can't add related table to non-query"));
		}

		protected override FindStatus AddLinkDataTable(
			string           tableKey,
			ObjectTable          parentTable,
			string                                                                                 rel2Name,
			out ObjectTable                                                                                outTable,
			ref RequestedJoins                                                                             requestedJoins)
		{
			throw new Exception(S._S("Can't add related table to non-query"));
		}
	}
}
