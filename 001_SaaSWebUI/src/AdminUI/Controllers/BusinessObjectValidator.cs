/*
 * Checks a business object's table metadata by running lists of entity validators over the table,
 * then over each of its fields, then over each of its relationships, and reports every problem to
 * an IValidationHandler instead of stopping at the first one. Validate uses a
 * DefaultValidationHandler and this base validator. ValidateWithResult uses a
 * ReportBackValidationHandler that collects errors, plus a BusinessObjectValidatorOverride built
 * from the given validation lists and rules, and returns the collected errors. For a
 * ReportBackValidationHandler, GetValidators adds relationship and rule-reference checks to the
 * table list. The instance methods share the session context and the source info derived from it,
 * and some checks run only when that source is the Admin UI.
 */
using SaaS.WebUI.AdminUI.Controllers.TableMetaDataValidation;
using SaaS.WebUI.RelationDesigner.src;
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Extensions;
using static DataLayer.DbMaintenance.DBMaintain;

namespace SaaS.WebUI.AdminUI.Controllers
{
	public partial class BusinessObjectValidator
	{
		/// <summary>
		/// Kept for instance checks: HasRelationship uses it, and CheckOtherRules falls back to it
		/// when no session context is passed.
		/// </summary>
		protected readonly ISessionContext _sessionContext;
		/// <summary>
		/// Derived once in the constructor from the session context; CheckValidatedFieldDefinition
		/// compares its Source with ChangeLogger.AdminUi.
		/// </summary>
		protected SourceInfo _sourceInfo;

		internal BusinessObjectValidator(ISessionContext sessionContext)
		{
			_sessionContext = sessionContext;
			_sourceInfo = ChangeLogger.GetSourceInfoFromSessionContext(_sessionContext);
		}

		/// <summary>
		/// Uses the base validator, so the table-level list gets the extended relationship and rule
		/// checks only if the default handler is a ReportBackValidationHandler.
		/// </summary>
		public static void Validate(ITableMetaData md, ISessionContext sessionContext, IConnection conn)
		{
			ValidateInternal(md, conn, new DefaultValidationHandler(), new BusinessObjectValidator(sessionContext), sessionContext);
		}

		/// <summary>
		/// The handler accumulates results while ValidateInternal runs every validator, so the
		/// returned Errors cover table, field and relationship problems together.
		/// </summary>
		public static IEnumerable<ValidationResult> ValidateWithResult(ITableMetaData md, List<ValidationListDefinition> validationListDefinitions, 
			RuleMetaData rules, IConnection conn, ISessionContext sessionContext)
		{
			var validationHandler = new ReportBackValidationHandler();
			ValidateInternal(md, conn, validationHandler, new BusinessObjectValidatorOverride(validationListDefinitions, rules, sessionContext), sessionContext);
			return validationHandler.Errors;
		}

		/// <summary>
		/// Converts the validated-field definition to a field validation table and, only when the
		/// change comes from the Admin UI, collects the fields named in its condition. From any
		/// other source the set stays empty, so ValidateReferencedFields reports nothing. A
		/// conversion failure is reported as a ValidatedFieldRule error carrying the exception
		/// message.
		/// </summary>
		protected virtual void CheckValidatedFieldDefinition(ITableMetaData md, IValidationHandler validationHandler, string validationFieldKey, IValidatedFieldMetaData validatedFieldMetaData)
		{
			var referencedFields = new HashSet<string>();
			try
			{
				var vl = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(validatedFieldMetaData, _sessionContext);
				if (_sourceInfo.Source == ChangeLogger.AdminUi && vl != null)
				{
					// Collection is skipped when the conversion returned null, which leaves
					// nothing to cross-check.
					RuleDef.CollectExpressionFields(vl.Condition, referencedFields);
				}
			}
			catch (Exception ex)
			{
				validationHandler.Handle(md, ValidationResultObjectType.ValidatedField, ValidationResultObjectType.ValidatedFieldRule, validationFieldKey, ex.Message);
			}

			// Runs even after an exception; the set then holds only the fields collected before
			// the failure.
			ValidateReferencedFields(md, validationHandler, validationFieldKey, referencedFields);
		}

		/// <summary>
		/// Resolves each referenced name either in this table or, for a related field reference, in
		/// the table it points to. It reports an unknown target table or an unknown field for that
		/// reference. Later references are still checked after one fails.
		/// </summary>
		protected void ValidateReferencedFields(ITableMetaData md, IValidationHandler validationHandler, string validationFieldKey, IEnumerable<string> referencedFields)
		{
			foreach (var fieldRef in referencedFields)
			{
				string fieldRefInOtherTable = fieldRef;
				ITableMetaData referencedMetadata = md;
				RelatedFieldReference rfr;
				// If the name looks related but fails to parse, it falls through and is looked up
				// as a plain field of this table.
				if (fieldRef.IsRelatedFieldReference() && RelatedFieldReference.Parse(md, fieldRef, out rfr, _sessionContext))
				{
					fieldRefInOtherTable = rfr.NextFieldRef;
					referencedMetadata = Meta.Readonly.Get<ITableMetaData>(rfr.TableRef, _sessionContext);
					// A target table that cannot be loaded is reported as an unparsable reference,
					// and the field lookup is skipped.
					if (referencedMetadata == null)
					{
						validationHandler.Handle(md, ValidationResultObjectType.ValidatedField, ValidationResultObjectType.ValidatedFieldRule, validationFieldKey,
							S._S(@"Unable to parse field reference '{0}' in validation list condition for '{1}.{2}'.", fieldRef, md.DesignerName, validationFieldKey));
						continue;
					}
				}

				// Matches on each field's FieldName ignoring case, not on the dictionary key, so
				// "amount" finds a field named "Amount".
				if (!referencedMetadata.Fields.Any(x => x.Value.FieldName.Equals(fieldRefInOtherTable, StringComparison.OrdinalIgnoreCase)))
				{
					validationHandler.Handle(md, ValidationResultObjectType.ValidatedField, ValidationResultObjectType.ValidatedFieldRule, validationFieldKey,
						S._S(@"Unable to find field '{0}' referenced in validation list condition for '{1}.{2}'.", fieldRef, md.DesignerName, validationFieldKey));
				}
			}
		}

		/// <summary>
		/// A table that extends a group (SubtypeName set) must name a type selector field; tables
		/// without a subtype pass.
		/// </summary>
		private static void CheckInheritance(object o, IValidationHandler validationHandler, ISessionContext sessionContext = null)
		{
			var md = (ITableMetaData)o;
			if (!string.IsNullOrEmpty(md.SubtypeName))
			{
				if (string.IsNullOrEmpty(md.TypeSelectorFieldRef))
				{
					validationHandler.Handle(o, ValidationResultObjectType.BusinessObject, md.DesignerName, S._S(@"Type Selector Property should be set when extending a group."));
				}
			}
		}

		/// <summary>
		/// Checks through the connection that each symmetric encryption key used by the table
		/// exists in the key table. Reports a missing key only when the check was started from the
		/// Admin UI or no session context was given.
		/// </summary>
		private static void CheckSymmetricKeys(object o, IValidationHandler validationHandler, IConnection conn, ISessionContext sessionContext = null)
		{
			var md = (ITableMetaData)o;
			var alreadyCheckedKeys = new Dictionary<string, bool>();
			bool throwInvalidKeyException = true;
			bool sessionContextChecked = false;
			// Where is evaluated lazily during the loop, so a key found earlier is skipped for
			// later entries. Missing keys are never added, so each entry using a missing key is
			// looked up and reported again.
			foreach (var k in md.FieldsEncryption.Values.Where(fe => !alreadyCheckedKeys.ContainsKey(fe.EncryptionKeyName)))
			{
				if (KeyExists("Frs_data_encryption_keys", k.EncryptionKeyName, conn))
				{
					// Only found keys are recorded, and the Where filter keeps Add from ever
					// seeing a duplicate name.
					alreadyCheckedKeys.Add(k.EncryptionKeyName, true);
				}
				else
				{
					// throwInvalidKeyException should be true only if initiated by Admin UI
					if (!sessionContextChecked && sessionContext != null)
					{
						// Source info is read at most once, on the first missing key. A null
						// session context keeps reporting switched on.
						SourceInfo si = ChangeLogger.GetSourceInfoFromSessionContext(sessionContext);
						if (si.Source != ChangeLogger.AdminUi)
						{
							throwInvalidKeyException = false;
						}
						sessionContextChecked = true;
					}

					if (throwInvalidKeyException)
					{
						validationHandler.Handle(o, ValidationResultObjectType.FieldsEncryption, k.EncryptionKeyName,
						S._S("Key {0} isn't present in db. Please define it in key management before you use it", k.EncryptionKeyName));
					}

				}
			}
		}

		/// <summary>
		/// Checks each validated-field entry, except those whose ValidatedIdFieldRef ends in
		/// "_CurrencyValid", against the table's fields. Each rule reports on its own, so one entry
		/// can produce several errors before its definition is checked.
		/// </summary>
		private void CheckValidatedFields(object o, IValidationHandler validationHandler, ISessionContext sessionContext = null)
		{
			ITableMetaData md = (ITableMetaData)o;
			// A null ValidatedIdFieldRef is kept so that the presence check below can report it.
			foreach (var item in md.ValidatedFields.Where(w => w.Value.ValidatedIdFieldRef == null || !w.Value.ValidatedIdFieldRef.EndsWith("_CurrencyValid")))
			{
				if (!md.Fields.ContainsKey(item.Key))
				{
					validationHandler.Handle(o, ValidationResultObjectType.ValidatedField, item.Key,
					S._S("Validated  field {0} isn't present in fields list", item.Key));
				}
				if (string.IsNullOrEmpty(item.Value.ValidatedIdFieldRef))
				{
					validationHandler.Handle(o, ValidationResultObjectType.ValidatedField, item.Key,
					S._S("ValidatedIdFieldRef MUST be present in validated  field {0} definition", item.Key));
				}
				if (string.IsNullOrEmpty(item.Value.ValidatorRef))
				{
					validationHandler.Handle(o, ValidationResultObjectType.ValidatedField, item.Key,
					S._S("ValidatorRef MUST be present in validated  field {0} definition", item.Key));
				}
				// The emptiness guard stops an entry with no id field from also being reported as
				// a missing field.
				if (!string.IsNullOrEmpty(item.Value.ValidatedIdFieldRef) && !md.Fields.ContainsKey(item.Value.ValidatedIdFieldRef))
				{
					validationHandler.Handle(o, ValidationResultObjectType.ValidatedField, item.Key,
					S._S("Validation  field {0} isn't present in fields list", item.Value.ValidatedIdFieldRef));
				}

				// A virtual call, so the override validator's version of the definition check runs
				// when ValidateWithResult is used.
				CheckValidatedFieldDefinition(md, validationHandler, item.Key, item.Value);
			}
		}

		/// <summary>
		/// Audited names that are not field keys are ignored. An unstored audited field is
		/// reported, with its own message when it is a link field.
		/// </summary>
		private static void AuditedFieldsMustBeStored(object o, IValidationHandler validationHandler, ISessionContext sessionContext = null)
		{
			ITableMetaData md = (ITableMetaData)o;
			// A null audit list means nothing is audited.
			if (md.AuditedFieldsAndRelationships == null)
				return;

			foreach (var auditedItem in md.AuditedFieldsAndRelationships.Where(a => md.Fields.ContainsKey(a)).Where(auditedItem => !md.Fields[auditedItem].Stored))
			{
				if (md.Fields[auditedItem].IsLinkField())
				{
					validationHandler.Handle(o, ValidationResultObjectType.Field, auditedItem,
						S._S("Link Field {0} cannot be audited. It isn't supported", auditedItem));
				}
				else
				{
					validationHandler.Handle(o, ValidationResultObjectType.Field, auditedItem,
						S._S("Field {0} is audited but not stored. It isn't supported", auditedItem));
				}
			}
		}

		/// <summary>
		/// Parses each public-key rule expression, with fields and functions allowed and detailed
		/// validation off. Any field it references that is not a key of this table's Fields is
		/// reported.
		/// </summary>
		private static void CheckAsymmetricKeys(object o, IValidationHandler validationHandler, ISessionContext sessionContext = null)
		{
			ITableMetaData md = (ITableMetaData)o;
			foreach (var fpm in md.FieldsPublicEncryption.Values)
			{
				// A new parse status is built for each rule, so no state carries over from one
				// expression to the next.
				ExpressionStatus.MemoryStatus status = new ExpressionStatus.MemoryStatus(md)
				{
					functionEvalContext = ExpressionFunction.EvalContext.FunctionsAndFields,
					doDetailedValidation = false
				};
				var x = ExpressionParser2.ParseExpression(fpm.EncryptionPublicKeyRule, status);
				foreach (var fieldRef in x.FieldRefs.Where(f => !md.Fields.ContainsKey(f)))
				{
					validationHandler.Handle(o, ValidationResultObjectType.FieldsEncryption, ValidationResultObjectType.Expression, fieldRef,
						S._S(@"Expression contains reference to field {0} that doesn't exist", fieldRef));
				}
			}
		}

		/// <summary>
		/// Chooses which validator list GetValidators builds for the object being checked.
		/// </summary>
		private enum ValidatorType
		{
			Table,
			Field,
			Relationship
		}

		/// <summary>
		/// Builds a fresh table-level list on every call. Properties are named by string, and the
		/// regexes require identifiers, e.g. TableRef "Orders#1" and DesignerName "Sales.Order"
		/// match, but "1Orders" fails. Function validators come last. CheckValidatedFields is bound
		/// to the given instance, so its virtual calls follow that instance's type.
		/// </summary>
		private static List<EntityValidator> GetTableValidators(IValidationHandler validationHandler, BusinessObjectValidator businessObjectValidator, ISessionContext sessionContext = null)
		{
			return new List<EntityValidator>
			{
				new TextValidator("TableName", "^[A-Za-z_]\\w*$", "Table name is not valid", validationHandler),
				new TextValidator("TableRef", "^[A-Za-z_]\\w*#\\w*$", "TableRef name is not valid", validationHandler),
				new TextValidator("DesignerName", "^[A-Za-z_]\\w*(\\.\\w*)?$", "Designer name is not valid", validationHandler),
				new TextValidator("SubtypeName", @"^\w*$", "TableRef name is not valid", true, validationHandler),
				new ReferenceValidator("PrimaryKeyFieldRef", "Fields", "Unique identifier name is not valid", validationHandler),
				new ReferenceValidator("TypeSelectorFieldRef", "Fields", "Type selector property name is not valid", true, validationHandler),
				new ReferenceValidator("StateFieldRef", "Fields", "State property name is not valid",true, validationHandler),
				new ReferenceValidator("DisplayFieldRef", "Fields", "Display property name is not valid",true, validationHandler),
				new CorrespondentDictionariesKeysValidator("FieldsEncryption", "Fields", "Fields encryption isn't well defined",true, validationHandler),
				new CorrespondentDictionariesKeysValidator("FieldsPublicEncryption", "Fields", "Fields public encryption isn't well defined",true, validationHandler),
				new CorrespondentDictionariesKeysValidator("ValidatedFields", "Fields", "Validated Fields aren't well defined",true, validationHandler),
				new FunctionValidator(CheckInheritance, validationHandler),
				new DBFunctionValidator(CheckSymmetricKeys, validationHandler, sessionContext),
				new FunctionValidator(CheckAsymmetricKeys, validationHandler),
				new FunctionValidator(businessObjectValidator.CheckValidatedFields, validationHandler),
				new FunctionValidator(AuditedFieldsMustBeStored, validationHandler)
			};
		}

		/// <summary>
		/// Field names must be identifiers starting with a letter or underscore; the designer name
		/// is checked with the same pattern by an empty-as-null validator.
		/// </summary>
		private static List<EntityValidator> GetFieldValidators(IValidationHandler validationHandler)
		{
			return new List<EntityValidator>
			{
				new TextValidator("FieldName", "^[A-Za-z_]\\w*$", "Property name is not valid", validationHandler),
				new PropertyFill("DisplayName", "FieldName", true, validationHandler),
				new EmptyAsNullTextValidator("DesignerName", "^[A-Za-z_]\\w*$", "Designer name is not valid", true, validationHandler)
			};
		}

		/// <summary>
		/// The tag pattern also accepts an empty string, so an untagged relationship passes.
		/// </summary>
		private static List<EntityValidator> GetRelationshipValidators(IValidationHandler validationHandler)
		{
			return new List<EntityValidator>
			{
				new TextValidator("Tag", "^([A-Za-z_]\\w*)?$", "Internal reference name is not valid", validationHandler)
			};
		}

		/// <summary>
		/// Appends relationship and rule-reference checks after the base table checks, so they run
		/// last.
		/// </summary>
		private static List<EntityValidator> GetExtTableValidators(IValidationHandler validationHandler, BusinessObjectValidator businessObjectValidator, ISessionContext sessionContext)
		{
			var allTypeValidators = GetTableValidators(validationHandler, businessObjectValidator, sessionContext);
			allTypeValidators.Add(new FunctionValidator(ValidateRelationships, validationHandler, sessionContext));
			allTypeValidators.Add(new FunctionValidator(businessObjectValidator.CheckOtherRules, validationHandler));
			return allTypeValidators;
		}

		/// <summary>
		/// Only the table list differs by handler type; field and relationship lists are the same
		/// for both handlers.
		/// </summary>
		private static List<EntityValidator> GetValidators(ValidatorType type, IValidationHandler validationHandler, BusinessObjectValidator businessObjectValidator, ISessionContext sessionContext)
		{
			var allTypeValidators = new List<EntityValidator>();
			// The extended list is used only when the handler is a ReportBackValidationHandler, as
			// created by ValidateWithResult.
			if (validationHandler is ReportBackValidationHandler && type == ValidatorType.Table)
			{
				allTypeValidators = GetExtTableValidators(validationHandler, businessObjectValidator, sessionContext);
			}
			else
			{
				switch (type)
				{
					case ValidatorType.Table:
						allTypeValidators = GetTableValidators(validationHandler, businessObjectValidator, sessionContext);
						break;
					case ValidatorType.Field:
						allTypeValidators = GetFieldValidators(validationHandler);
						break;
					case ValidatorType.Relationship:
						allTypeValidators = GetRelationshipValidators(validationHandler);
						break;
				}
			}
			return allTypeValidators;
		}

		/// <summary>
		/// Compares the edited metadata with the stored version, and for a subtable with its group
		/// base, to find added and peer relationships. It then checks each one against its target
		/// table, and relationship errors are reported rather than thrown.
		/// </summary>
		private static void ValidateRelationships(object o, IValidationHandler validationHandler, ISessionContext sessionContext)
		{
			var md = (ITableMetaData)o;
			
			var relationshipsAdded = new List<string>();
			var peerRelationshipsAdded = new List<string>();

			TableMetaData oldMetaData = Meta.Readonly.Get<TableMetaData>(md.TableRef, sessionContext);
			TableMetaData baseMetaData = null;
			if(md.ObjectType == ObjectType.SubTable)
				baseMetaData = Meta.Readonly.Get<TableMetaData>(md.GroupBaseTableRef(), sessionContext);
			
			try
			{
				// If the difference search throws, its message is reported and whatever it had
				// already added to the lists is still checked.
				CompositeTable.FindRelationshipsDifference(md, oldMetaData, baseMetaData, 
					relationshipsAdded, new List<string>(), peerRelationshipsAdded,
					validateIsBaseMd: true);
			}
			catch (Exception ex)
			{
				validationHandler.Handle(o, ValidationResultObjectType.Relationship, md.DesignerName, ex.Message);
			}

			// Peer relationships come first; a key present in both lists is checked twice.
			var peerOrAdded = new List<string>();
			peerOrAdded.AddRange(peerRelationshipsAdded);
			peerOrAdded.AddRange(relationshipsAdded);

			foreach (var rk in peerOrAdded)
			{
				// Keys no longer present in the edited relationships are skipped.
				if (md.Relationships.ContainsKey(rk))
				{
					var r = md.Relationships[rk];
					var thereTableRef = RelationDesignerHelper.GetTableFromKey(rk);
					if (thereTableRef == md.TableRef) continue; // this is a common error and causes a ugly ArgumentException below

					// The target is loaded from the writable store, unlike the readonly lookups
					// above, and a missing target is reported before the edit is checked.
					var thereMetaData = Meta.Writable.Get<TableMetaData>(thereTableRef, sessionContext);
					if (thereMetaData == null)
					{
						validationHandler.Handle(o, ValidationResultObjectType.Relationship, r.DesignerName,
							S._S(string.Format("Target object {0} does not exist.", thereTableRef)));
						continue;
					}

					var syncResult = new SyncResult();
					if (!CompositeTable.ValidateEditedRelationship(md as TableMetaData, thereMetaData, rk, syncResult, sessionContext))
					{
						// Every error collected in the sync result is reported separately under
						// the relationship's designer name.
						foreach (var error in syncResult.Errors)
						{
							validationHandler.Handle(o, ValidationResultObjectType.Relationship, r.DesignerName, error);
						}
					}
					// Runs whether or not the edit check passed: a link-table relationship with
					// either cardinality unset is rejected.
					if (r.Implementation == RelationshipImplementation.LinkTable)
					{
						if (r.ThereCardinality == RelationshipCardinality.NoCardinality ||
							r.HereCardinality == RelationshipCardinality.NoCardinality)
						{
							validationHandler.Handle(o, ValidationResultObjectType.Relationship, r.DesignerName,
							S._S("Error in relationship {0}: Link Table may be used only in many-to-many relationships. Please change cardinality or don't use Link Table.", r.DesignerName));
						}
					}
				}
			}
		}

		/// <summary>
		/// Runs validators in list order and gives each one that needs a database connection the
		/// connection just before its Check call.
		/// </summary>
		private static void ValidateObject(object o, IEnumerable<EntityValidator> v, ValidationResultObjectType type, string name, IConnection conn)
		{
			foreach (var validator in v)
			{
				if (validator is INeedsDBConnection)
				{
					(validator as INeedsDBConnection).SetConnection(conn);
				}
				validator.Check(o, type, name);
			}
		}

		/// <summary>
		/// Validates in a fixed order, the table first, then each field, then each relationship,
		/// rebuilding the validator list for every field and relationship.
		/// </summary>
		private static void ValidateInternal(ITableMetaData md, IConnection conn,
			IValidationHandler validationHandler, BusinessObjectValidator businessObjectValidator, ISessionContext sessionContext)
		{
			ValidateObject(md, GetValidators(ValidatorType.Table, validationHandler, businessObjectValidator, sessionContext), ValidationResultObjectType.BusinessObject, md.DesignerName, conn);

			foreach (var field in md.Fields.Values)
			{
				ValidateObject(field, GetValidators(ValidatorType.Field, validationHandler, businessObjectValidator, sessionContext), ValidationResultObjectType.Property, field.FieldName, conn);
			}

			foreach (var rel in md.Relationships.Values)
			{
				ValidateObject(rel, GetValidators(ValidatorType.Relationship, validationHandler, businessObjectValidator, sessionContext), ValidationResultObjectType.Relationship, rel.DesignerName, conn);
			}
		}

		protected virtual RuleMetaData GetRules(ITableMetaData md, ISessionContext sessionContext)
		{
			// note that some administrations may still have disabled or not rules. (A bug)
			// we will unconditionally filter the rules for disabled and not rules.
			return (RuleMetaData)Meta.Readonly.Get<IRuleMetaData>(md.TableRef, sessionContext).FilterDisabled(sessionContext);
		}

		/// <summary>
		/// Checks that every field referenced by the table's rules still exists. Plain names must
		/// match a FieldName ignoring case. Bracketed names must parse as related references whose
		/// relationship exists and whose target table holds the field. A null rule set means
		/// nothing to check.
		/// </summary>
		private void CheckOtherRules(object o, IValidationHandler validationHandler, ISessionContext sessionContext = null)
		{
			var tableMetaData = (ITableMetaData)o;
			// Falls back to the context captured at construction when the function validator
			// supplies none.
			if (sessionContext == null)
			{
				sessionContext = _sessionContext;
			}
			var rules = GetRules(tableMetaData, sessionContext);
			if (rules == null)
			{
				return;
			}

			var referencedFieldRuleFields = GetReferencedFieldsInRules(tableMetaData, tableMetaData.Fields.Values, s => s.FieldName, rules);

			if (referencedFieldRuleFields != null)
			{
				foreach (var referencedFieldRuleField in referencedFieldRuleFields)
				{
					foreach (var rri in referencedFieldRuleField.Value)
					{
						// Names starting with "[" are treated as related-field references and
						// handled in the second loop.
						var fieldsNoTable = rri.ReferencedFields.Where(field => !field.StartsWith("["));
						foreach (var field in fieldsNoTable)
						{
							var fieldMissing = !tableMetaData.Fields.Any(x => x.Value.FieldName.Equals(field, StringComparison.OrdinalIgnoreCase));

							if (fieldMissing)
							{
								// Errors are filed under the rule-collection key (the field name,
								// or "FinalState"), with the rule kind mapped to a result type.
								validationHandler.Handle(tableMetaData, ValidationResultObjectType.Field, RuleDefTypeToValidationResultObjectType(rri.RuleDefType), referencedFieldRuleField.Key,
									S._S("{0} field referenced in {1} rule is missing. Please add the field before continuing", field, rri.RuleDefType));
							}
						}

						var fieldsWithTable = rri.ReferencedFields.Where(field => field.StartsWith("["));
						foreach (var field in fieldsWithTable)
						{
							RelatedFieldReference thisRi;
							// The parse result is ignored; a null reference is what signals that
							// the name could not be resolved.
							RelatedFieldReference.Parse(tableMetaData, field, out thisRi, sessionContext);
							if (thisRi == null)
							{
								validationHandler.Handle(tableMetaData, ValidationResultObjectType.Field, RuleDefTypeToValidationResultObjectType(rri.RuleDefType), referencedFieldRuleField.Key,
									S._S("{0} related field referenced in {1} rule is missing. Please add the field before continuing", field, rri.RuleDefType));
							}
							else if (!HasRelationship(tableMetaData, thisRi))
							{
								validationHandler.Handle(tableMetaData, ValidationResultObjectType.Field, RuleDefTypeToValidationResultObjectType(rri.RuleDefType), referencedFieldRuleField.Key,
									S._S("{0} does not have Relationship used in {1} related field referenced in {2} rule. Please add the relationship before continuing", tableMetaData.DesignerName, field, rri.RuleDefType));
							}
							else
							{
								var nextMetaData = Meta.Readonly.Get<ITableMetaData>(thisRi.TableRef, sessionContext);
								if (nextMetaData != null)
								{
									// Unlike the plain-name check, this uses the target's Fields
									// keys rather than a case-insensitive FieldName match.
									if (!nextMetaData.Fields.ContainsKey(thisRi.NextFieldRef))
									{
										validationHandler.Handle(tableMetaData, ValidationResultObjectType.Field, RuleDefTypeToValidationResultObjectType(rri.RuleDefType), referencedFieldRuleField.Key,
										S._S("{0} related field referenced in {1} rule is missing in {2}. Please add the field before continuing", field, rri.RuleDefType, nextMetaData.DesignerName));
									}
								}
								else
								{
									validationHandler.Handle(tableMetaData, ValidationResultObjectType.Field, RuleDefTypeToValidationResultObjectType(rri.RuleDefType), referencedFieldRuleField.Key,
									S._S("{0} related table referenced in {1} rule is missing. Please add the business object before continuing", thisRi.TableRef, rri.RuleDefType));
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// A relationship-style reference must build a key that matches an existing relationship. A
		/// link-field reference needs its field to carry a Link with a relationship found by that
		/// foreign key. Any other reference counts as having no relationship.
		/// </summary>
		private bool HasRelationship(ITableMetaData tableMetaData, RelatedFieldReference ri)
		{
			if (ri.IsRelationship())
			{
				var relKey = ri.MakeRelKey();
				return relKey != null
					&& tableMetaData.GetFirstMatchingRelationship(_sessionContext, r => r.Key == relKey) != null;
			}

			if (ri.IsLinkField())
			{
				var field = tableMetaData.Fields[ri.LinkFieldName];
				return field?.Link != null &&
					 tableMetaData.FindRelationshipByForeignKey(_sessionContext, field.Link.LinkTableRef, field.Link.LinkIdFieldRef) != null;
			}
			return false;
		}

		/// <summary>
		/// Maps rule kind names to result types, e.g. "BeforeSave" gives BeforeSaveRule; any
		/// unknown name falls back to Field.
		/// </summary>
		private ValidationResultObjectType RuleDefTypeToValidationResultObjectType(string ruleDefType)
		{
			switch (ruleDefType)
			{
				case "AutoFill":
					return ValidationResultObjectType.AutoFillRule;
				case "ReadOnly":
					return ValidationResultObjectType.ReadOnlyRule;
				case "Required":
					return ValidationResultObjectType.RequiredRule;
				case "BeforeSave":
					return ValidationResultObjectType.BeforeSaveRule;
				case "FinalState":
					return ValidationResultObjectType.FinalStateRule;
			}
			return ValidationResultObjectType.Field;
		}

		/// <summary>
		/// Groups rule references under a key: field rules through the collector for each of the
		/// table's fields, before-save rules under their FieldName, and the final-state rule under
		/// "FinalState". A rule that references no fields adds nothing.
		/// </summary>
		private Dictionary<string, List<RuleReferenceItem>> GetReferencedFieldsInRules<T>(ITableMetaData tableMetaData, IEnumerable<T> fields, Func<T, string> getFieldNameDelegate, IRuleMetaData rules)
		{
			var rrs = new Dictionary<string, List<RuleReferenceItem>>();

			// check field rules
			foreach (var k in tableMetaData.Fields.Values)
			{
				RuleDef.CollectFieldRulesFieldsWithRule(k.FieldName, rules, rrs);
			}

			// check before save rules
			foreach (var beforeSaveRule in rules.BeforeSaveValues)
			{
				var listOfReferencedFields = new HashSet<string>();
				RuleDef.CollectExpressionFields(beforeSaveRule.Expression, listOfReferencedFields);
				if (listOfReferencedFields.Any())
				{
					var rri = new RuleReferenceItem { RuleDefType = "BeforeSave", ReferencedFields = listOfReferencedFields };
					// A second before-save rule on the same field is appended to that field's list
					// rather than replacing it.
					if (!rrs.ContainsKey(beforeSaveRule.FieldName))
					{
						rrs.Add(beforeSaveRule.FieldName, new List<RuleReferenceItem> { rri });
					}
					else
					{
						rrs[beforeSaveRule.FieldName].Add(rri);
					}
				}
			}

			if (rules.FinalStateRule != null)
			{
				var listOfReferencedFields = new HashSet<string>();
				RuleDef.CollectExpressionFields(rules.FinalStateRule.Expression, listOfReferencedFields);
				if (listOfReferencedFields.Any())
				{
					var finalStateItem = new RuleReferenceItem { RuleDefType = "FinalState", ReferencedFields = listOfReferencedFields };
					// If the field-rule pass already created a "FinalState" entry, the final-state
					// item is appended to it.
					if (!rrs.ContainsKey("FinalState"))
					{
						rrs.Add("FinalState", new List<RuleReferenceItem> { finalStateItem });
					}
					else
					{
						rrs["FinalState"].Add(finalStateItem);
					}
				}
			}

			return rrs;
		}
	}
}
