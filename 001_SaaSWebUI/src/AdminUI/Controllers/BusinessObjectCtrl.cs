/*
 * Static helpers behind the business-object designer: they read table, relationship and
 * validation-list metadata through DataLayer.Meta.Readonly and reshape it for the UI, and compare
 * field, relationship, index and Rel2 definitions property by property. They also diff a group
 * member against its base (reporting, and optionally reconciling, both sides), collect warnings
 * when fields or relationships of a related table are removed, and save or create objects. Saving
 * and creating go through CompositeTable or BoMetadataController, chosen by
 * BoMetadataController.EnableNewBoHandling. MigrateBOMetadata chains the Migrate* helpers to copy
 * fields, relationships, indexes and search settings from a source object into a writable target
 * and then saves it. The only shared state is the static regexes and static detail or rule tables,
 * which are never modified after initialization.
 */
namespace SaaS.WebUI.AdminUI.Controllers
{
	using SaaS.WebUI.Controllers;
	using ServiceManager.Common;
	using SaaS.WebUI.Services;
	using Microsoft.AspNetCore.Http;
	using System.Collections;
	using System.Collections.Generic;
	using ServiceManager.Telemetry;
	using System;
	using ServiceManager.ServiceHelpers;
	using System.Globalization;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;
	using System.Runtime.Serialization.Json;
	using System.Security;
	using System.Security.Cryptography.X509Certificates;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Web;
	using Newtonsoft.Json.Linq;
	using ServiceManager.AppServer.Contract;
	using ServiceManager.ContentManagement.SharedModels;
	using ServiceManager.Data.DataTypes;
	using ServiceManager.HttpContextCore;
	using ServiceManager.JsonReadWrite;
	using global::JsonReadWrite;
	using ServiceManager.Logging;
	using ServiceManager.MetaDataDefinition;
	using global::MetaDataDefinition;
	using MDR = global::MetaDataDefinition.Revisions.R1;
	using ServiceManager.ObjectMatching;
	using ServiceManager.Platform.Shared;
	using SaaS.WebUI.Action;
	using SaaS.WebUI.Entities;
	using SaaS.WebUI.Exceptions;
	using SaaS.WebUI.Models;
	using DataLayer;
	using DataLayer.DbMaintenance;
	using DataLayer.Designers;
	using DataLayer.Expressions.Checking;
	using DataLayer.Expressions;
	using DataLayer.Modularization;
	using DataLayer.ObjectMatching;
	using SaaS.WebUI.Context;
	using SaaS.WebUI.Services.DashBoard;

	/// <summary>
	/// Helper operations for the Object Designer
	/// </summary>
	public static partial class BusinessObjectCtrl
	{
		/// <summary>
		/// Listing description for validation lists: the serialized definition is read from the
		/// "Definition" column as a ValidationListDefinition. Each row then gets two detail
		/// columns: the display name (falling back to Name when DisplayName is null or empty) and
		/// the description.
		/// </summary>
		private static readonly DetailsInfo ValidationLists = new DetailsInfo
		{
			strDefinitionColName = "Definition",
			typeMetaData = typeof(MDR.ValidationListDefinition),
			details = new List<Expression<Func<object, string>>> {
				r => (string.IsNullOrEmpty(((MDR.ReadOnly.IValidationListDefinition)r).DisplayName)? ((MDR.ReadOnly.IValidationListDefinition)r).Name: ((MDR.ReadOnly.IValidationListDefinition)r).DisplayName),
				r => ((MDR.ReadOnly.IValidationListDefinition)r).Description
			}
		};

		/// <summary>
		/// Seed rules for the five system fields. All five are read-only and required and get a
		/// default expression. Only LastModDateTime and LastModBy also carry a BeforeSave
		/// expression, so they are recomputed on every save, while RecId, CreatedDateTime and
		/// CreatedBy are set only when a record is first created. An empty BeforeSaveValues string
		/// means no before-save rule.
		/// </summary>
		private static List<FieldMDInit> _lstDefaultRules = new List<FieldMDInit>
		{
			new FieldMDInit
			{
				// The expression JSON has an empty FieldRefs list because the function call
				// (NewGuid here) takes no arguments and reads no other field.
				FieldName = "RecId",
				DefaultValues = "{ FieldName:\"RecId\" ,Expression:{ Tree:{ FunctionName:\"NewGuid\" ,Arguments:[] ,Kind:\"Function\" } ,FieldRefs:[] }}",
				ReadOnlyFields = true,
				RequiredFields = true,
				BeforeSaveValues = ""
			},
			new FieldMDInit
			{
				FieldName = "LastModDateTime",
				DefaultValues = "{ FieldName:\"LastModDateTime\" ,Expression:{ Tree:{ FunctionName:\"CurrentDateTime\" ,Arguments:[] ,Kind:\"Function\"},FieldRefs:[]}}",
				ReadOnlyFields = true,
				RequiredFields = true,
				BeforeSaveValues = "{ FieldName:\"LastModDateTime\" ,Expression:{ Tree:{ FunctionName:\"CurrentDateTime\" ,Arguments:[], Kind:\"Function\" },FieldRefs:[] }}"
			},
			new FieldMDInit
			{
				FieldName = "LastModBy",
				DefaultValues = "{ FieldName:\"LastModBy\" ,Expression:{ Tree:{ FunctionName:\"CurrentLoginId\" ,Arguments:[] ,Kind:\"Function\" }, FieldRefs:[] }}",
				ReadOnlyFields = true,
				RequiredFields = true,
				BeforeSaveValues = "{FieldName:\"LastModBy\" ,Expression:{ Tree:{ FunctionName:\"CurrentLoginId\" ,Arguments:[] ,Kind:\"Function\"}, FieldRefs:[] }}"
			},
			new FieldMDInit
			{
				FieldName = "CreatedDateTime",
				DefaultValues = "{ FieldName:\"CreatedDateTime\" ,Expression:{ Tree:{ FunctionName:\"CurrentDateTime\" ,Arguments:[] ,Kind:\"Function\" } ,FieldRefs:[] }}",
				ReadOnlyFields = true,
				RequiredFields = true,
				BeforeSaveValues = ""
			},
			new FieldMDInit
			{
				FieldName = "CreatedBy",
				DefaultValues = "{ FieldName:\"CreatedBy\", Expression:{ Tree:{FunctionName:\"CurrentLoginId\" ,Arguments:[] ,Kind:\"Function\" }, FieldRefs:[] }}",
				ReadOnlyFields = true,
				RequiredFields = true,
				BeforeSaveValues = ""
			}
		};

		/// <summary>
		/// Matches a related-field reference of the form "[Table#Sub.Tag]Field". Group 1 is the
		/// table part up to and including '#', group 2 the subtype and group 3 the field name. For
		/// "[Order#Web.Items]Qty", group 1 is "Order#", group 2 is "Web" and group 3 is "Qty".
		/// </summary>
		private static Regex reRelatedField = new Regex("^\\[(\\w+#)(\\w*)\\.\\w*\\](\\w+)$");
		/// <summary>
		/// Matches a relationship key "Table#Sub.Tag" and captures everything before the dot. For
		/// "Order#Web.Items" the capture is "Order#Web", and for "Order#.Items" it is "Order#".
		/// </summary>
		private static Regex reRelationship = new Regex("^(\\w+#\\w*)\\.\\w*$");
		/// <summary>
		/// Splits a table reference into its base with the trailing '#' and its optional subtype:
		/// "Order#Web" gives "Order#" and "Web", and "Order#" gives "Order#" and an empty subtype.
		/// </summary>
		private static Regex reTable = new Regex("^(\\w+#)(\\w*)$");
		/// <summary>
		/// Same split as reTable, but '#' is left out of both groups, so the parts can be joined
		/// into a readable name such as "Order.Web".
		/// </summary>
		private static Regex reTableToDisplay = new Regex("^(\\w+)#(\\w*)$");

		/// <summary>
		/// Per-field rule seed used by _lstDefaultRules. DefaultValues and BeforeSaveValues hold
		/// expression JSON (FieldName plus an expression Tree and its FieldRefs), and the two
		/// booleans mark the field read-only and required.
		/// </summary>
		private class FieldMDInit
		{
			public string FieldName;
			public string DefaultValues;
			public bool ReadOnlyFields;
			public bool RequiredFields;
			public string BeforeSaveValues;
		}

		/// <summary>
		/// Builds the listing description for form metadata: three detail columns (display name,
		/// description, and IsFrsOwned as lowercase "true"/"false"). The criteria lambda captures
		/// isMobile, so each call yields a filter that keeps only forms whose IsMobile flag equals
		/// the requested value.
		/// </summary>
		private static DetailsInfo CreateFormDetailsInfo(bool isMobile)
		{
			var details = new DetailsInfo();
			details.strDefinitionColName = "Definition";
			details.typeMetaData = typeof(MDR.FormMetaData);
			details.details = new List<Expression<Func<object, string>>>
			{
				r => ((MDR.ReadOnly.IFormMetaData)r).DisplayName,
				r => ((MDR.ReadOnly.IFormMetaData)r).Description,
				r => ((MDR.ReadOnly.IFormMetaData)r).IsFrsOwned.ToString().ToLowerInvariant()

			};
			details.detailsCriteria = meta => ((MDR.ReadOnly.IFormMetaData)meta).IsMobile == isMobile;
			return details;
		}

		/// <summary>
		/// Grid counterpart of CreateFormDetailsInfo. Grids carry no mobile flag, so a grid counts
		/// as mobile exactly when its TemplateName is non-empty, and the criteria keeps grids where
		/// that matches isMobile.
		/// </summary>
		private static DetailsInfo CreateGridDetails(bool isMobile)
		{
			var details = new DetailsInfo();
			details.strDefinitionColName = "Definition";
			details.typeMetaData = typeof(MDR.GridMetaData);
			details.details = new List<Expression<Func<object, string>>> {
				r => ((MDR.ReadOnly.IGridMetaData)r).DisplayName,
				r => ((MDR.ReadOnly.IGridMetaData)r).Description,
				r => ((MDR.ReadOnly.IGridMetaData)r).IsFrsOwned.ToString().ToLower()
			};
			details.detailsCriteria = meta => isMobile == !string.IsNullOrEmpty(((MDR.ReadOnly.IGridMetaData)meta).TemplateName);
			return details;
		}

		/// <summary>
		/// Lists every relationship of tableRef, plus, when tableRef names a subtype, every
		/// relationship of its base, as anonymous objects {Ref, Name, Cardinality, TableRef} for
		/// the designer. Designer names for target tables come from one read of Frs_def_tables.
		/// That read completes and its connection is closed before any metadata lookups run.
		/// </summary>
		public static IEnumerable GetAllRelationships(string tableRef, ISessionContext ctx)
		{
			Dictionary<string, string> tables = new Dictionary<string, string>();

			using (DataLayer.IConnection conn = new DataLayer.Connection(ctx))
			{
				var query3 = new DataLayer.Query
				{
					Connection = conn
				};

				query3.AddTable("Frs_def_tables");
				query3.AddFields("TableRef", "DesignerName");
				foreach (DataLayer.Record r in query3)
				{
					// Dictionary.Add throws on a duplicate key, so two rows with the same TableRef
					// abort the whole call.
					tables.Add((string)r.tf["TableRef"], (string)r.tf["DesignerName"]);
				}
			}

			var tableDefinition = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(tableRef, ctx);
			var relationships = new List<object>();
			foreach (var relationshipRef in tableDefinition.Relationships.Keys)
			{
				var rel = tableDefinition.Relationships[relationshipRef];
				// The target table is the part of the relationship key before its last dot:
				// "Order#.Items" gives "Order#". A key without a dot is used whole.
				var thereTable = relationshipRef.LastIndexOf(".") > -1
								? relationshipRef.Substring(0, relationshipRef.LastIndexOf("."))
								: relationshipRef;
				var thereTableDesignerName = thereTable;
				// Falls back to the raw table reference when Frs_def_tables has no designer name
				// for it.
				if (tables.ContainsKey(thereTable))
				{
					thereTableDesignerName = tables[thereTable];
				}
				string relDiscr;
				// Builds the label shown in the UI. A relationship "Items" pointing at many "Order
				// Item" rows becomes "Items (to many Order Item)". A single-valued one becomes
				// "Items (to Order Item)".
				if (rel.ThereCardinality == MDR.RelationshipCardinality.Many)
				{
					relDiscr = rel.DesignerName + " (to many " + thereTableDesignerName + ")";
				}
				else
				{
					relDiscr = rel.DesignerName + " (to " + thereTableDesignerName + ")";
				}
				relationships.Add(new { Ref = relationshipRef, Name = relDiscr, Cardinality = rel.ThereCardinality, TableRef = thereTable });
			}
			// indexOfSharp is the position just after '#'. For "Order#Web" it is 6, which is less
			// than the length 9, so a subtype exists and the base "Order#" is also read. For
			// "Order#" it equals the length, and the base pass is skipped.
			var indexOfSharp = tableRef.IndexOf('#') + 1;
			if (indexOfSharp < tableRef.Length)
			{
				var parentTableRef = tableRef.Substring(0, indexOfSharp);
				var parentTable = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(parentTableRef, ctx);
				// Base relationships are appended after the subtype's own ones, with identical
				// labelling. A key present on both levels appears twice in the result.
				foreach (var relationshipRef in parentTable.Relationships.Keys)
				{
					var rel = parentTable.Relationships[relationshipRef];
					var thereTable = relationshipRef.LastIndexOf(".") > -1
								? relationshipRef.Substring(0, relationshipRef.LastIndexOf("."))
								: relationshipRef;
					var thereTableDesignerName = thereTable;
					if (tables.ContainsKey(thereTable))
					{
						thereTableDesignerName = tables[thereTable];
					}
					string relDiscr;
					if (rel.ThereCardinality == MDR.RelationshipCardinality.Many)
					{
						relDiscr = rel.DesignerName + " (to many " + thereTableDesignerName + ")";
					}
					else
					{
						relDiscr = rel.DesignerName + " (to " + thereTableDesignerName + ")";
					}
					relationships.Add(new { Ref = relationshipRef, Name = relDiscr, Cardinality = rel.ThereCardinality, TableRef = thereTable });
				}
			}
			return relationships;
		}
		/// <summary>
		/// Returns only tables that define ExternalData, as TableRef paired with a display label
		/// from MetadataUtils.PrepareFieldDisplayAs. The LINQ chain is deferred, so metadata is
		/// read when the caller enumerates it and the session context must still be usable then.
		/// </summary>
		public static IEnumerable<KeyValuePair<string, string>> GetExternalBusinessObjects(ISessionContext sessionContext)
		{
			return DataLayer.Meta.Readonly
				.GetAll<MDR.ReadOnly.ITableMetaData>(sessionContext)
				.Where(x => x.ExternalData != null)
				.Select(x => new KeyValuePair<string, string>(x.TableRef, MetadataUtils.PrepareFieldDisplayAs(x.DesignerName, x.DisplayName)));
		}

		/// <summary>
		/// Builds address-book candidates from the brief object list. It keeps only objects whose
		/// isFrsOwned is explicitly false (null is skipped) and that have at least one field
		/// annotated as TypeReference, ConversionTarget or ConversionSource. Each result is a
		/// five-item list: name, display name, form options ({option, label} per field), [key,
		/// display name] pairs for all fields, and the same pairs for annotated fields only.
		/// </summary>
		public static IEnumerable<object> GetBusinessObjectListForAdressBook(ISessionContext context)
		{
			var objectsList = AppDesignCtrl.GetBriefBusinessObjects(context);
			var returnObjectList = new List<object>();
			foreach (var obj in objectsList)
			{
				if (obj.isFrsOwned.HasValue && !obj.isFrsOwned.Value)
				{
					// Turns the brief name into a table reference: "Contact" becomes "Contact#"
					// and "Contact.Vendor" becomes "Contact#Vendor".
					var updatedName = obj.name.Replace('.', '#');
					if (!updatedName.Contains("#"))
					{
						updatedName += "#";
					}

					var metadata = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(updatedName, context);
					if (metadata != null)
					{
						var fields = metadata.Fields;
						var showObject = false;
						var linkList = new List<object>();
						var formFields = new List<Dictionary<string, string>>();
						var converstionFields = new List<object>();
						var typeRefFields = new List<object>();
						foreach (var entry in fields)
						{
							// Each field contributes one option entry and one [key, display name]
							// pair to the link list, whether or not it is annotated.
							List<string> convertDisplayFields = new List<string>();
							List<string> typeRefFiled = new List<string>();
							var formField = new Dictionary<string, string>();
							var fieldDef = entry.Value;
							formField.Add("option", entry.Key);
							formField.Add("label", fieldDef.DisplayName);
							convertDisplayFields.Add(entry.Key);
							convertDisplayFields.Add(fieldDef.DisplayName);
							if (fieldDef.Annotations != null)
							{
								// Annotation keys are compared with the enum member names as
								// strings, so the metadata must store the names exactly as the
								// enum spells them.
								if (fieldDef.Annotations.ContainsKey(MDR.FieldAnnotationKind.TypeReference.ToString()) ||
									fieldDef.Annotations.ContainsKey(MDR.FieldAnnotationKind.ConversionTarget.ToString()) ||
									fieldDef.Annotations.ContainsKey(MDR.FieldAnnotationKind.ConversionSource.ToString()))
								{
									showObject = true;
									// An annotated field with an empty key or display name still
									// makes the object visible, but it is left out of the
									// type-reference pairs.
									if (!string.IsNullOrEmpty(entry.Key) && !string.IsNullOrEmpty(fieldDef.DisplayName))
									{
										typeRefFiled.Add(entry.Key);
										typeRefFiled.Add(fieldDef.DisplayName);
										typeRefFields.Add(typeRefFiled);
									}

								}
							}

							formFields.Add(formField);
							linkList.Add(convertDisplayFields);
						}
						if (showObject)
						{
							var objectRecord = new List<object>();
							objectRecord.Add(obj.name);
							objectRecord.Add(obj.displayName);
							objectRecord.Add(formFields);
							objectRecord.Add(linkList);
							objectRecord.Add(typeRefFields);
							returnObjectList.Add(objectRecord);
						}
					}

				}
			}

			return returnObjectList;
		}

		/// <summary>
		/// This function will return a list of validation list records for UI form.
		/// the first value of the shape is the record key and the second is the display name
		/// </summary>
		/// <param name="context">Session</param>
		/// <returns></returns>
		public static IEnumerable<string[]> GetValidationListsByType(string typeName, ISessionContext context)
		{
			// Returns [RecId, Name] for every validation list, ordered by Name, whose store-value
			// field has exactly the requested data type. Enum.Parse matches typeName
			// case-insensitively and throws for a name that is not a DBDataType member. Lists
			// whose backing table cannot be found are skipped silently.
			List<string[]> validationLists = new List<string[]>();
			DBDataType fieldType = (DBDataType)Enum.Parse(typeof(DBDataType), typeName, true);
			using (DataLayer.IConnection connection = new DataLayer.Connection(context))
			{
				foreach (var validationList in DataLayer.Meta.Readonly.GetAll<MDR.ReadOnly.IValidationListDefinition>(context).OrderBy(l => l.Name))
				{
					var storeValueTable = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(validationList.TableRef, context);
					if (storeValueTable != null)
					{
						try
						{
							// The indexer throws KeyNotFoundException when the list's StoreValue
							// field is missing from its table. That exception is logged as fatal
							// below, and the loop moves on to the next list.
							if (IsTypesCompatible(fieldType, storeValueTable.Fields[validationList.StoreValue.FieldRef].DataType))
							{
								validationLists.Add(new string[] { validationList.RecId, validationList.Name });
							}
						}
						catch (KeyNotFoundException ex)
						{
							new ServiceManager.Logging.LogAccess().LogFatal("BusinessObjectAPI", ServiceManager.Logging.SubSystemID.APP_APP001,
								new ServiceManager.Logging.LoggingContext(),
								ex,
								string.Format(CultureInfo.InvariantCulture, "The definition of {0} validation list is inconsistent", validationList));
						}

					}
				}

			}
			return validationLists;
		}
		/// <summary>
		/// This function will return a list of validation list records for UI form.
		/// the first value of the shape is the record key and the second is the display name
		/// </summary>
		/// <param name="context">Session</param>
		/// <param name="outerConnection">optional SQL connection</param>
		/// <returns>List of arrays {recid, displayName}</returns>
		public static IEnumerable<string[]> GetValidationListsByName(string name, ISessionContext context
					, DataLayer.IConnection outerConnection = null)
		{
			// Matches list names case-insensitively and keeps only lists whose backing table
			// exists. Both metadata reads reuse outerConnection when the caller gives one. ToList
			// runs the query before returning, so the caller may dispose that connection
			// afterwards.
			return DataLayer.Meta.Readonly.GetAll<MDR.ReadOnly.IValidationListDefinition>(context, outerConnection)
				.OrderBy(l => l.Name)
				.Where(w => w.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
				&& DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(w.TableRef, context, outerConnection) != null).Select(listDef => new string[] { listDef.RecId, listDef.Name }).ToList();
		}
		/// <summary>
		/// Returns the display name of a validation list, or its name when no display name is set.
		/// </summary>
		/// <param name="context">Session</param>
		/// <param name="strName">list name</param>
		/// <returns>display name</returns>
		public static string GetValidationListDispalyName(string strName, ISessionContext context)
		{
			// Returns null when no list has that name. Otherwise it returns the display name, or
			// the plain name when the display name is null or empty.
			var lst = DataLayer.MetadataUtils.GetValidationListByName(strName, context);
			if (lst == null)
				return null;
			if (!string.IsNullOrEmpty(lst.DisplayName))
				return lst.DisplayName;
			return lst.Name;
		}

		/// <summary>
		/// This function will return a list of validation list keys and recids for UI form.
		/// the first value of the shape is the field name and the second is the validation list record id
		/// and the third is the validation list name
		/// 
		/// </summary>
		/// <param name="tableRef">table record id</param>
		/// <param name="context">Session</param>
		/// <returns></returns>
		public static IEnumerable<string[]> GetValidationListNames(string tableRef, ISessionContext context)
		{
			// For each validated field whose ValidatorRef resolves to a list, yields [field key,
			// ValidatorRef, list Name]. Fields without a validator, or whose validator no longer
			// resolves, are skipped.
			List<string[]> result = new List<string[]>();
			var table = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(tableRef, context);
			foreach (var field in table.ValidatedFields)
			{
				var validationList = field.Value != null && field.Value.ValidatorRef != null
										? DataLayer.Meta.Readonly.Get<MDR.ReadOnly.IValidationListDefinition>(field.Value.ValidatorRef, context)
										: null;
				if (validationList != null)
				{
					var info = new string[] { field.Key, field.Value.ValidatorRef, validationList.Name };
					result.Add(info);
				}
			}

			return result;
		}
		/// <summary>
		/// Compatibility is exact type equality, so an Int field does not match a BigInt store
		/// value.
		/// </summary>
		private static bool IsTypesCompatible(DBDataType firstType, DBDataType secondType)
		{
			return firstType == secondType;
		}

		/// <summary>
		/// Full relationship equality: designer name and direction on top of everything IsCoreEqual
		/// checks.
		/// </summary>
		public static bool IsEqual(MDR.ReadOnly.IRelationshipMetaData md1, MDR.ReadOnly.IRelationshipMetaData md2)
		{
			if (md1.DesignerName != md2.DesignerName)
				return false;
			if (md1.Direction != md2.Direction)
				return false;
			return IsCoreEqual(md1, md2);
		}

		/// <summary>
		/// Compares the structural part of two relationships. Scalar flags come first, then the
		/// foreign key for embedded relationships or the link table name otherwise, then update
		/// fields, include-from fields and the condition. Null and empty lists count as equal.
		/// Non-empty lists are compared position by position, so the same entries in a different
		/// order are unequal.
		/// </summary>
		public static bool IsCoreEqual(MDR.ReadOnly.IRelationshipMetaData md1, MDR.ReadOnly.IRelationshipMetaData md2)
		{
			if (md1.Binding != md2.Binding)
				return false;
			if (md1.HereCardinality != md2.HereCardinality)
				return false;
			if (md1.ThereCardinality != md2.ThereCardinality)
				return false;
			if (md1.HereRequired != md2.HereRequired)
				return false;
			if (md1.ThereRequired != md2.ThereRequired)
				return false;
			if (md1.Implementation != md2.Implementation)
				return false;
			if (md1.FullTextSearchIndex != md2.FullTextSearchIndex)
				return false;


			if (md1.Implementation == MDR.RelationshipImplementation.Embedded)
			{
				// Exactly one foreign key being null makes the relationships unequal. Both null
				// counts as equal for this part.
				if (md1.ForeignKey == null && md2.ForeignKey != null || md1.ForeignKey != null && md2.ForeignKey == null)
					return false;
				if (md1.ForeignKey != null && md2.ForeignKey != null)
				{
					if (md1.ForeignKey.PKField != md2.ForeignKey.PKField)
						return false;
					if (md1.ForeignKey.FKField != md2.ForeignKey.FKField)
						return false;
					if (md1.ForeignKey.FKCategoryField != md2.ForeignKey.FKCategoryField)
						return false;
				}
			}
			else
			{
				if (md1.LinkTableName != md2.LinkTableName)
					return false;
			}

			// The four branches treat "null" and "count 0" as the same state: [] versus null is
			// equal, while [] versus one entry is unequal.
			if (md1.UpdateFields == null || md1.UpdateFields.Count == 0)
			{
				if (md2.UpdateFields != null && md2.UpdateFields.Count > 0)
					return false;
			}
			else
			{
				if (md2.UpdateFields == null || md2.UpdateFields.Count == 0)
					return false;
				if (md1.UpdateFields.Count != md2.UpdateFields.Count)
					return false;
				for (var i = 0; i < md1.UpdateFields.Count; i++)
				{
					var uf1 = md1.UpdateFields[i];
					var uf2 = md2.UpdateFields[i];
					if (uf1.PreserveUserEdits != uf2.PreserveUserEdits)
						return false;
					if (uf1.PushValueOnlyWhenTargetEmpty != uf2.PushValueOnlyWhenTargetEmpty)
						return false;
					if (uf1.LeftField != uf2.LeftField)
						return false;
					if (uf1.RightField != uf2.RightField)
						return false;
					// RightValue is compared with Equals from the first side, and two nulls count
					// as equal.
					if (uf1.RightValue != null)
					{
						if (!uf1.RightValue.Equals(uf2.RightValue))
							return false;
					}
					else if (uf2.RightValue != null)
						return false;
				}

			}

			if (md1.IncludeObjectsFromFields == null || md1.IncludeObjectsFromFields.Count == 0)
			{
				if (md2.IncludeObjectsFromFields != null && md2.IncludeObjectsFromFields.Count > 0)
					return false;
			}
			else
			{
				if (md2.IncludeObjectsFromFields == null || md2.IncludeObjectsFromFields.Count == 0)
					return false;
				if (md1.IncludeObjectsFromFields.Count != md2.IncludeObjectsFromFields.Count)
					return false;

				for (var i = 0; i < md1.IncludeObjectsFromFields.Count; i++)
				{
					var o1 = md1.IncludeObjectsFromFields[i];
					var o2 = md2.IncludeObjectsFromFields[i];

					if (o1.Field != o2.Field)
						return false;
				}
			}
			// The conditions are compared last through ExpressionUtils.ExpressionEquals, so the
			// cheaper checks above can return early first.
			if (!ExpressionUtils.ExpressionEquals(md1.Condition, md2.Condition))
				return false;
			return true;
		}
		/// <summary>
		/// Returns false only when exactly one argument is null or empty. ("PK", "") gives false,
		/// while ("", null) and ("PK", "FK") give true.
		/// </summary>
		public static bool BothDefinedOrUndefined(string x, string y)
		{
			var xNull = string.IsNullOrEmpty(x);
			var yNull = string.IsNullOrEmpty(y);
			if (xNull ^ yNull)
				return false;
			return true;
		}

		/// <summary>
		/// Toggles the seven-character "(other)" prefix that marks a field on the far side of a
		/// relationship: "Status" becomes "(other)Status" and back. Applying it twice returns the
		/// input, and null passes through.
		/// </summary>
		public static string MirrorField(string field)
		{
			if (field == null)
				return null;
			if (!field.StartsWith("(other)", StringComparison.Ordinal))
				return "(other)" + field;
			else
				return field.Substring(7);
		}

		/// <summary>
		/// Builds the reverse view of a relationship from a clone: the direction is flipped and
		/// every field reference in the condition, update fields and include-from fields is
		/// mirrored. An embedded relationship whose foreign key has only one of PKField and FKField
		/// set is rejected with ApplicationException before anything else changes.
		/// </summary>
		public static MDR.RelationshipMetaData MirrorRelation(MDR.RelationshipMetaData relation)
		{
			var ret = relation.Clone() as MDR.RelationshipMetaData;
			if (relation.Implementation == MDR.RelationshipImplementation.Embedded
				&& relation.ForeignKey != null
				&& !BothDefinedOrUndefined(relation.ForeignKey.PKField, relation.ForeignKey.FKField))
				throw new System.ApplicationException(string.Format(CultureInfo.InvariantCulture, "Relationship {0}: both constraint fields must be either defined or not defined", relation.DesignerName));
			// Any direction other than Backwards, not just Forwards, becomes Backwards.
			ret.Direction = relation.Direction == MDR.RelationshipDirection.Backwards
							? MDR.RelationshipDirection.Forwards
							: MDR.RelationshipDirection.Backwards;
			if (relation.Condition != null)
				ret.Condition.FieldRefs = relation.Condition.FieldRefs.Select(MirrorField).ToList();
			if (relation.UpdateFields != null)
			{
				// Update-field entries are rebuilt from LeftField, RightField and RightValue only,
				// with both field sides mirrored. No other property is set on the new entries.
				ret.UpdateFields = relation.UpdateFields.Select(f => new MDR.RelationshipUpdateFields { LeftField = MirrorField(f.LeftField), RightField = MirrorField(f.RightField), RightValue = f.RightValue }).ToList();
			}
			if (relation.IncludeObjectsFromFields != null)
				ret.IncludeObjectsFromFields = relation.IncludeObjectsFromFields.Select(f => new MDR.IncludeObjectsFromField { Field = MirrorField(f.Field) }).ToList();
			return ret;
		}
		/// <summary>
		/// Compares only the key sets of the two annotation dictionaries, not their values. Two
		/// nulls are equal, while null against an empty dictionary is unequal.
		/// </summary>
		public static bool AnnotationsAreEqual(MDR.ReadOnly.IFieldMetaData fm1, MDR.ReadOnly.IFieldMetaData fm2)
		{

			if (fm1.Annotations == null && fm2.Annotations == null)
				return true;
			return fm1.Annotations != null && fm2.Annotations != null &&
					 fm1.Annotations.Keys.All(field => fm2.Annotations.ContainsKey(field))
					 && fm2.Annotations.Keys.All(field => fm1.Annotations.ContainsKey(field));
		}
		/// <summary>
		/// Field equality: description, designer and display names, CommonlySearched and
		/// HideFromUI, then optionally the annotation keys, then IsCoreEqual. Passing
		/// compareAnnotations false skips only the key check here, because IsCoreEqual still
		/// compares annotation keys and values.
		/// </summary>
		public static bool IsEqual(MDR.ReadOnly.IFieldMetaData fm1, MDR.ReadOnly.IFieldMetaData fm2, bool compareAnnotations = true)
		{
			if (fm1.Description != fm2.Description)
				return false;
			if (fm1.DesignerName != fm2.DesignerName)
				return false;
			if (fm1.DisplayName != fm2.DisplayName)
				return false;
			if (fm1.CommonlySearched != fm2.CommonlySearched)
				return false;
			if (fm1.HideFromUI != fm2.HideFromUI)
				return false;
			if (compareAnnotations && !AnnotationsAreEqual(fm1, fm2))
				return false;

			return IsCoreEqual(fm1, fm2);
		}

		/// <summary>
		/// Compares the storage-relevant properties of two fields: type, length, kind, link target,
		/// nullability, scale, stored, unique, the system, internal and ownership flags, format,
		/// localization, annotations, hashing and source references. The first mismatch returns
		/// false.
		/// </summary>
		public static bool IsCoreEqual(MDR.ReadOnly.IFieldMetaData fm1, MDR.ReadOnly.IFieldMetaData fm2)
		{
			if (fm1.DataType != fm2.DataType)
				return false;
			if (fm1.Length != fm2.Length)
				return false;
			if (fm1.FieldType != fm2.FieldType)
				return false;
			if (fm1.Link == null)
			{
				if (fm2.Link != null)
					return false;
			}
			else
			{
				if (fm2.Link == null)
					return false;
				if (fm1.Link.LinkTableRef != fm2.Link.LinkTableRef)
					return false;
				if (fm1.Link.LinkIdFieldRef != fm2.Link.LinkIdFieldRef)
					return false;
				if (fm1.Link.LinkCategoryFieldRef != fm2.Link.LinkCategoryFieldRef)
					return false;
			}

			if (fm1.Nullable != fm2.Nullable)
				return false;
			if (fm1.Scale != fm2.Scale)
				return false;
			if (fm1.Stored != fm2.Stored)
				return false;
			if (fm1.Unique != fm2.Unique)
				return false;
			if (fm1.System != fm2.System)
				return false;
			if (fm1.IsInternal != fm2.IsInternal)
				return false;
			if (fm1.IsFrsOwned != fm2.IsFrsOwned)
				return false;
			// Format is compared with Equals on the first field's format once both are known to be
			// non-null.
			if (fm1.Format == null)
			{
				if (fm2.Format != null)
					return false;
			}
			else
			{
				if (fm2.Format == null)
					return false;
				if (!fm1.Format.Equals(fm2.Format))
					return false;
			}

			if (fm1.IsLocalizable != fm2.IsLocalizable)
				return false;
			if (fm1.Annotations == null)
			{
				if (fm2.Annotations != null)
					return false;
			}
			else
			{
				if (fm2.Annotations == null)
					return false;
				// With equal counts, and every key of the first found in the second, the key sets
				// are identical. The loop then only needs to compare values, where two nulls count
				// as equal.
				if (fm1.Annotations.Count != fm2.Annotations.Count)
					return false;
				foreach (var pair in fm1.Annotations)
				{
					if (!fm2.Annotations.ContainsKey(pair.Key))
						return false;
					var x = pair.Value;
					var y = fm2.Annotations[pair.Key];
					if (x == null)
					{
						if (y == null)
							continue;
						return false;
					}
					else if (y == null)
						return false;
					if (!x.Equals(y))
						return false;
				}
			}
			if (fm1.ComputeHash != fm2.ComputeHash)
				return false;

			if (fm1.SourceTableRef != fm2.SourceTableRef)
				return false;
			if (fm1.SourceFieldName != fm2.SourceFieldName)
				return false;
			return true;
		}

		/// <summary>
		/// Index equality is positional: the same fields in another order, or with a different sort
		/// order or include flag, are unequal.
		/// </summary>
		public static bool IsEqual(MDR.ReadOnly.IIndexMetaData fm1, MDR.ReadOnly.IIndexMetaData fm2)
		{
			if (fm1.IndexName != fm2.IndexName)
				return false;
			if (fm1.Description != fm2.Description)
				return false;
			if (fm1.Unique != fm2.Unique)
				return false;
			if (fm1.Fields.Count != fm2.Fields.Count)
				return false;
			for (int i = 0; i < fm1.Fields.Count; i++)
			{
				MDR.ReadOnly.IIndexField f1 = fm1.Fields[i];
				MDR.ReadOnly.IIndexField f2 = fm2.Fields[i];
				if (f1.FieldRef != f2.FieldRef)
					return false;
				if (f1.Order != f2.Order)
					return false;
				if (f1.Included != f2.Included)
					return false;
			}
			return true;
		}

		/// <summary>
		/// Rel2 equality covers names, target table, master side, binding, tags, cardinalities and
		/// required flags, then the join condition and link table field by field when both are
		/// present, and finally the update fields. A join condition or link table present on only
		/// one side is unequal.
		/// </summary>
		public static bool IsRel2Equal(MDR.ReadOnly.IRel2MetaData r1, MDR.ReadOnly.IRel2MetaData r2)
		{
			if (r1.HereName != r2.HereName)
				return false;
			if (r1.ThereName != r2.ThereName)
				return false;
			if (r1.TableRefThere != r2.TableRefThere)
				return false;
			if (r1.MasterHere != r2.MasterHere)
				return false;
			if (r1.Binding != r2.Binding)
				return false;
			if (r1.DesignerName != r2.DesignerName)
				return false;
			if (r1.System != r2.System)
				return false;
			if (r1.R148RelTag != r2.R148RelTag)
				return false;
			if (r1.HereCardinality != r2.HereCardinality)
				return false;
			if (r1.ThereCardinality != r2.ThereCardinality)
				return false;
			if (r1.HereRequired != r2.HereRequired)
				return false;
			if (r1.ThereRequired != r2.ThereRequired)
				return false;

			if (r1.JoinCondition == null && r2.JoinCondition != null)
				return false;
			if (r1.JoinCondition != null && r2.JoinCondition == null)
				return false;
			if (r1.JoinCondition != null && r2.JoinCondition != null)
			{
				var jc1 = r1.JoinCondition;
				var jc2 = r2.JoinCondition;
				if (jc1.ForeignKeyField != jc2.ForeignKeyField)
					return false;
				if (jc1.R148CategoryField != jc2.R148CategoryField)
					return false;
				if (jc1.R148LinkField != jc2.R148LinkField)
					return false;
				if (!ExpressionUtils.ExpressionEquals(jc1.Condition, jc2.Condition))
					return false;
			}

			if (r1.LinkTable == null && r2.LinkTable != null)
				return false;
			if (r1.LinkTable != null && r2.LinkTable == null)
				return false;
			if (r1.LinkTable != null && r2.LinkTable != null)
			{
				var lt1 = r1.LinkTable;
				var lt2 = r2.LinkTable;
				if (lt1.LinkTableName != lt2.LinkTableName)
					return false;
				if (lt1.LinkDataTableRef != lt2.LinkDataTableRef)
					return false;
				if (lt1.LinkDataUpNameField != lt2.LinkDataUpNameField)
					return false;
				if (lt1.LinkDataDownNameField != lt2.LinkDataDownNameField)
					return false;
				if (lt1.LinkConstraintsTableRef != lt2.LinkConstraintsTableRef)
					return false;
			}

			return IsRelUpdateFieldsEqual(r1.UpdateFields, r2.UpdateFields);
		}

		/// <summary>
		/// Same rules as the update-field part of the relationship IsCoreEqual: null and empty are
		/// equivalent, counts must match, and entries are compared by position.
		/// </summary>
		private static bool IsRelUpdateFieldsEqual(IReadOnlyList<MDR.ReadOnly.IRelationshipUpdateFields> us1
						, IReadOnlyList<MDR.ReadOnly.IRelationshipUpdateFields> us2)
		{
			if (us1 == null || us1.Count == 0)
			{
				if (us2 != null && us2.Count > 0)
					return false;
			}
			else
			{
				if (us2 == null || us2.Count == 0)
					return false;
				if (us1.Count != us2.Count)
					return false;
				for (var i = 0; i < us1.Count; i++)
				{
					var uf1 = us1[i];
					var uf2 = us2[i];
					if (uf1.LeftField != uf2.LeftField)
						return false;
					if (uf1.RightField != uf2.RightField)
						return false;
					if (uf1.PreserveUserEdits != uf2.PreserveUserEdits)
						return false;
					if (uf1.PushValueOnlyWhenTargetEmpty != uf2.PushValueOnlyWhenTargetEmpty)
						return false;
					if (uf1.RightValue != null)
					{
						if (!uf1.RightValue.Equals(uf2.RightValue))
							return false;
					}
					else if (uf2.RightValue != null)
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Two encryption settings are equal when both the key name and the encryption type match.
		/// </summary>
		public static bool IsEqual(MDR.ReadOnly.IFieldEncryptionMetaData femd1, MDR.ReadOnly.IFieldEncryptionMetaData femd2)
		{
			return femd1.EncryptionKeyName == femd2.EncryptionKeyName && femd1.EncryptionType == femd2.EncryptionType;
		}

		/// <summary>
		/// Reflection-based comparison of one public member, looked up by name on o1's type and
		/// read from both objects. When the values differ it appends [property, value1, value2] to
		/// diff, copies o1's value into o2 if isCorrect, and returns true. Equal values, two nulls,
		/// or a missing or ambiguous member return false. The last two still append a row. o2 must
		/// expose the same member, because the member info comes from o1's type.
		/// </summary>
		private static bool ReportDiff(object o1, object o2, string property ,List<string[]> diff, bool isCorrect)
		{
			var flds = o1.GetType().GetMember(property);
			if (flds.Length == 0)
			{
				// Placeholders are written with HTML entities, so they appear as "<not found>" and
				// "<null>" when shown as markup.
				diff.Add(new string[]{property, "&lt;not found&gt;", "&lt;not found&gt;"});
				return false;
			}
			if (flds.Length > 1)
			{
				diff.Add(new string[] { property, "&lt;more than one found&gt;", "&lt;more than one found&gt;" });
				return false;
			}
			if (flds[0].MemberType == MemberTypes.Field)
			{
				var fld = flds[0] as FieldInfo;
				var f1 = fld.GetValue(o1);
				var f2 = fld.GetValue(o2);
				if (f1 == null)
				{
					if (f2 == null)
						return false;
					diff.Add(new string[]{property, "&lt;null&gt;", f2.ToString()});
				}
				else if (f2 == null)
				{
					diff.Add(new string[] { property, f1.ToString(), "&lt;null&gt;" });
				}
				else if (!f1.Equals(f2))
				{
					diff.Add(new string[] { property, f1.ToString(), f2.ToString() });
				}
				else
					return false;

				// Correction always copies from the first object into the second, so callers pass
				// the authoritative definition first.
				if (isCorrect)
					fld.SetValue(o2, f1);
				return true;
			}
			else if (flds[0].MemberType == MemberTypes.Property)
			{
				var prp = flds[0] as PropertyInfo;
				var f1 = prp.GetValue(o1, new object[] { });
				var f2 = prp.GetValue(o2, new object[] { });
				if (f1 == null)
				{
					if (f2 == null)
						return false;
					diff.Add(new string[] { property, "&lt;null&gt;", f2.ToString() });
				}
				else if (f2 == null)
				{
					diff.Add(new string[] { property, f1.ToString(), "&lt;null&gt;" });
				}
				else if (!f1.Equals(f2))
				{
					diff.Add(new string[] { property, f1.ToString(), f2.ToString() });
				}
				else
					return false;

				if (isCorrect)
					prp.SetValue(o2, f1, new object[] { });
				return true;
			}
			diff.Add(new string[] { property, "&lt;not found&gt;", "&lt;not found&gt;" });
			return false;
		}

		/// <summary>
		/// Reconciles one string-like member between a base object (o1) and a member object (o2). A
		/// null or empty side takes the other side's value. When both are filled and differ, the
		/// base value wins. bBaseChanged records writes to o1 and bMemberChanged writes to o2.
		/// Example: base Description "" and member "Notes" sets the base to "Notes" and flags the
		/// base as changed.
		/// </summary>
		private static void ApplyStrings(object o1, object o2, string property, MemberBaseChanges ret)
		{
			var flds = o1.GetType().GetMember(property);
			if (flds.Length == 0)
			{
				return;
			}
			if (flds.Length > 1)
			{
				return;
			}
			if (flds[0].MemberType == MemberTypes.Field)
			{
				var fld = flds[0] as FieldInfo;
				var f1 = fld.GetValue(o1);
				var f2 = fld.GetValue(o2);
				if (f1 == null)
				{
					if (f2 == null)
						return;
					fld.SetValue(o1, f2);
					ret.bBaseChanged = true;
				}
				else if (f2 == null)
				{
					fld.SetValue(o2, f1);
					ret.bMemberChanged = true;
				}
				else if (f1.Equals(f2))
				{
					return;
				}
				else if (string.IsNullOrEmpty(f1.ToString())) 
				{
					fld.SetValue(o1, f2);
					ret.bBaseChanged = true;
				} 
				else if (string.IsNullOrEmpty(f2.ToString()))
				{
					fld.SetValue(o2, f1);
					ret.bMemberChanged = true;
				} 
				else
				{
					fld.SetValue(o2, f1);
					ret.bMemberChanged = true;
				}

			}
			else if (flds[0].MemberType == MemberTypes.Property)
			{
				var prp = flds[0] as PropertyInfo;
				var f1 = prp.GetValue(o1, new object[] { });
				var f2 = prp.GetValue(o2, new object[] { });
				if (f1 == null)
				{
					if (f2 == null)
						return;
					prp.SetValue(o1, f2, new object[] { });
					ret.bBaseChanged = true;
				}
				else if (f2 == null)
				{
					prp.SetValue(o2, f1, new object[] { });
					ret.bMemberChanged = true;
				}
				else if (f1.Equals(f2))
				{
					return;
				}
				else if (string.IsNullOrEmpty(f1.ToString()))
				{
					prp.SetValue(o1, f2, new object[] { });
					ret.bBaseChanged = true;
				}
				else if (string.IsNullOrEmpty(f2.ToString()))
				{
					prp.SetValue(o2, f1, new object[] { });
					ret.bMemberChanged = true;
				}
				else
				{
					prp.SetValue(o2, f1, new object[] { });
					ret.bMemberChanged = true;
				}
			}
		}
		/// <summary>
		/// Records which side of a base/member comparison was modified, so callers know which
		/// definitions need saving.
		/// </summary>
		public class MemberBaseChanges
		{
			public bool bBaseChanged;
			public bool bMemberChanged;
			/// <summary>
			/// Merge only ever sets flags, so combining results from several fields gives an OR of
			/// all of them.
			/// </summary>
			public void Merge(MemberBaseChanges o)
			{
				if (o.bBaseChanged)
					bBaseChanged = true;
				if (o.bMemberChanged)
					bMemberChanged = true;
			}
		}
		/// <summary>
		/// Compares one field of a group base (fm1) with the same field of a member (fm2),
		/// appending a row per difference. When isCorrect is true it also reconciles them. Most
		/// properties are forced from base to member, Length and Scale are widened on both sides,
		/// and text properties are merged through ApplyStrings. The returned flags say which side
		/// changed.
		/// </summary>
		public static MemberBaseChanges ReportDiff(MDR.FieldMetaData fm1, MDR.FieldMetaData fm2, List<string[]> diff
						, bool isCorrect)
		{
			var ret = new MemberBaseChanges { bBaseChanged = false, bMemberChanged = false };

			// ReportDiff returns true whenever the values differ, so this flag is set even when
			// isCorrect is false and nothing was copied.
			if (ReportDiff(fm1, fm2, "CommonlySearched", diff, isCorrect))
				ret.bMemberChanged = true;

			// When the data types match, Length and Scale are reported without correction
			// (isCorrect false) and then raised to the larger value on both sides. Length 50 in
			// the base and 100 in the member makes both 100 and marks the base changed. When the
			// types differ and isCorrect is set, the member takes the base's type, length and
			// scale together.
			if (!ReportDiff(fm1, fm2, "DataType", diff, isCorrect))
			{
				if (ReportDiff(fm1, fm2, "Length", diff, false) && isCorrect)
				{
					var length = Math.Max(fm1.Length, fm2.Length);
					if (length != fm1.Length)
					{
						fm1.Length = length;
						ret.bBaseChanged = true;
					}
					if (length != fm2.Length)
					{
						fm2.Length = length;
						ret.bMemberChanged = true;
					}
				}
				if (ReportDiff(fm1, fm2, "Scale", diff, false) && isCorrect)
				{
					var decimals = Math.Max(fm1.Scale, fm2.Scale);
					if (decimals != fm1.Scale)
					{
						fm1.Scale = decimals;
						ret.bBaseChanged = true;
					}
					if (decimals != fm2.Scale)
					{
						fm2.Scale = decimals;
						ret.bMemberChanged = true;
					}
				}
			}
			else if (isCorrect)
			{
				fm2.DataType = fm1.DataType;
				fm2.Length = fm1.Length;
				fm2.Scale = fm1.Scale;
				ret.bMemberChanged = true;
			}

			// Text properties are reported without correction first and then merged with
			// ApplyStrings, so a value filled on only one side is kept instead of being
			// overwritten.
			if (ReportDiff(fm1, fm2, "Description", diff, false) && isCorrect)
			{
				ApplyStrings(fm1, fm2, "Description", ret);
			}
			if (ReportDiff(fm1, fm2, "DesignerName", diff, false) && isCorrect)
			{
				ApplyStrings(fm1, fm2, "DesignerName", ret);
			}
			if (ReportDiff(fm1, fm2, "DisplayName", diff, false) && isCorrect)
			{
				ApplyStrings(fm1, fm2, "DisplayName", ret);
			}

			if (ReportDiff(fm1, fm2, "HideFromUI", diff, isCorrect) && isCorrect)
				ret.bMemberChanged = true;

			if (ReportDiff(fm1, fm2, "Nullable", diff, isCorrect) && isCorrect)
				ret.bMemberChanged = true;
			if (ReportDiff(fm1, fm2, "Stored", diff, isCorrect) && isCorrect)
				ret.bMemberChanged = true;
			if (ReportDiff(fm1, fm2, "Unique", diff, isCorrect) && isCorrect)
				ret.bMemberChanged = true;
			if (ReportDiff(fm1, fm2, "System", diff, isCorrect) && isCorrect)
				ret.bMemberChanged = true;

			// A link present on only one side is reported as a "Link flag" row. On correction the
			// member takes the base's link, which removes the member's link when the base has
			// none.
			if (fm1.Link == null)
			{
				if (fm2.Link != null)
				{
					if (isCorrect)
					{
						fm2.Link = fm1.Link;
						ret.bMemberChanged = true;
					}
					diff.Add(new string[] {"Link flag", "null", "not null"});
				}
			}
			else if (fm2.Link == null)
			{
				if (isCorrect)
				{
					fm2.Link = fm1.Link;
					ret.bMemberChanged = true;
				}
				diff.Add(new string[] { "Link flag", "not null", "null" });
			}
			else 
			{
				// With links on both sides, each link property is copied from base to member
				// individually.
				if (ReportDiff(fm1.Link, fm2.Link, "LinkTableRef", diff, isCorrect) && isCorrect)
					ret.bMemberChanged = true;
				if (ReportDiff(fm1.Link, fm2.Link, "LinkIdFieldRef", diff, isCorrect) && isCorrect)
					ret.bMemberChanged = true;
				if (ReportDiff(fm1.Link, fm2.Link, "LinkCategoryFieldRef", diff, isCorrect) && isCorrect)
					ret.bMemberChanged = true;
			}
			return ret;
		}

		/// <summary>
		/// Reports relationship differences between base (md1) and member (md2) and, when isCorrect
		/// is set, copies the base value onto the member for each difference. It returns nothing,
		/// so callers infer changes from the rows added to diff.
		/// </summary>
		public static void ReportDiff(MDR.RelationshipMetaData md1, MDR.RelationshipMetaData md2, List<string[]> diff
						, bool isCorrect)
		{
			ReportDiff(md1, md2, "DesignerName", diff, isCorrect);
			ReportDiff(md1, md2, "Binding", diff, isCorrect);
			ReportDiff(md1, md2, "Direction", diff, isCorrect);
			ReportDiff(md1, md2, "HereCardinality", diff, isCorrect);
			ReportDiff(md1, md2, "ThereCardinality", diff, isCorrect);
			ReportDiff(md1, md2, "HereRequired", diff, isCorrect);
			ReportDiff(md1, md2, "ThereRequired", diff, isCorrect);
			ReportDiff(md1, md2, "Implementation", diff, isCorrect);
			ReportDiff(md1, md2, "System", diff, isCorrect);
			ReportDiff(md1, md2, "TargetDefaultSubtype", diff, isCorrect);

			// Foreign key and link table details are compared only when both sides use the same
			// implementation. A different implementation is already reported by the
			// "Implementation" row above.
			if (md1.Implementation == md2.Implementation)
			{
				if (md1.Implementation == MDR.RelationshipImplementation.Embedded)
				{
					if (md1.ForeignKey == null && md2.ForeignKey != null || md1.ForeignKey != null && md2.ForeignKey == null)
					{
						if (isCorrect)
							md2.ForeignKey = md1.ForeignKey;

						// This row reads "null", "not null" whichever side is actually missing the
						// foreign key.
						diff.Add(new string[] { "ForeignKey", "null", "not null" });

					}
					else if (md1.ForeignKey != null && md2.ForeignKey != null)
					{
						ReportDiff(md1.ForeignKey, md2.ForeignKey, "PKField", diff, isCorrect);
						ReportDiff(md1.ForeignKey, md2.ForeignKey, "FKField", diff, isCorrect);
						ReportDiff(md1.ForeignKey, md2.ForeignKey, "FKCategoryField", diff, isCorrect);
					}
				}
				else
				{
					ReportDiff(md1, md2, "LinkTableName", diff, isCorrect);
				}
			}

			// When the update-field lists differ in presence or length, correction assigns md1's
			// list to md2, so both relationships then reference the same list instance.
			if (md1.UpdateFields == null)
			{
				if (md2.UpdateFields != null)
				{
					if (isCorrect)
						md2.UpdateFields = md1.UpdateFields;
					diff.Add(new string[] { "UpdateFields", "null", "not null" });

				}
			}
			else if (md2.UpdateFields == null)
			{
				if (isCorrect)
					md2.UpdateFields = md1.UpdateFields;
				diff.Add(new string[] { "UpdateFields", "not null", "null" });
			}
			else if (md1.UpdateFields.Count != md2.UpdateFields.Count)
			{
				if (isCorrect)
					md2.UpdateFields = md1.UpdateFields;
				diff.Add(new string[] { "UpdateFields Count", md1.UpdateFields.Count.ToString(), md2.UpdateFields.Count.ToString() });

			}
			else
			{
				for (int i = 0; i < md1.UpdateFields.Count; i++)
				{
					var fm1 = md1.UpdateFields[i];
					var fm2 = md2.UpdateFields[i];
					if (fm1.LeftField != fm2.LeftField)
					{
						if (isCorrect)
							fm2.LeftField = fm1.LeftField;
						diff.Add(new string[] { "UpdateFields LeftField", fm1.LeftField, fm2.LeftField });

						// In report-only mode, the first differing property of any entry ends the
						// loop, so later entries are not inspected.
						if (!isCorrect)
							break;
					}
					if (fm1.RightField != fm2.RightField)
					{
						if (isCorrect)
							fm2.RightField = fm1.RightField;
						diff.Add(new string[] { "UpdateFields RightField", fm1.RightField, fm2.RightField });
						if (!isCorrect)
							break;
					}
					if (fm1.RightValue != fm2.RightValue)
					{
						if (isCorrect)
							fm2.RightValue = fm1.RightValue;
						diff.Add(new string[] { "UpdateFields RightValue", fm1.RightValue == null ? "null" : fm1.RightValue.ToString(), fm2.RightValue == null ? "null" : fm2.RightValue.ToString() });
						if (!isCorrect)
							break;
					}
				}

			}
			// Conditions produce a row with empty values because expressions have no short text
			// form here. Correction assigns the base's condition object to the member.
			if (!ExpressionUtils.ExpressionEquals(md1.Condition, md2.Condition))
			{
				if (isCorrect)
					md2.Condition = md1.Condition;
				diff.Add(new string[]{ "Condition", "", ""});
			}
			
		}

		/// <summary>
		/// Compares a group base definition with one member definition and appends readable lines
		/// to report. With isCorrect set it also repairs both: base fields and relationships
		/// missing from the member are added to it, and helper fields that exist only in the member
		/// are added to the base. Calculated rules are only reported. The returned flags tell the
		/// caller which definitions need saving.
		/// </summary>
		public static MemberBaseChanges DiffMemberBase(MDR.TableMetaData baseDef, MDR.TableMetaData memberDef, List<string> report, bool isCorrect)
		{
			var ret = new MemberBaseChanges { bBaseChanged = false, bMemberChanged = false };

			var rDiff = new DiffReport();
			var strings = new List<string>();
			if (baseDef.PrimaryKeyFieldRef != memberDef.PrimaryKeyFieldRef)
			{
				rDiff.Add(new string[] { "Primary key", baseDef.PrimaryKeyFieldRef, memberDef.PrimaryKeyFieldRef });
				if (isCorrect)
					memberDef.PrimaryKeyFieldRef = baseDef.PrimaryKeyFieldRef;
			}
			if (baseDef.TypeSelectorFieldRef != memberDef.TypeSelectorFieldRef)
			{
				rDiff.Add(new string[] { "Type selector key", baseDef.TypeSelectorFieldRef, memberDef.TypeSelectorFieldRef });
				if (isCorrect)
					memberDef.TypeSelectorFieldRef = baseDef.TypeSelectorFieldRef;
			}
			if (isCorrect && rDiff.Count > 0)
				ret.bMemberChanged = true;
			// Each collected row is formatted through the template, with its property name, base
			// value and member value in the {0}, {1} and {2} slots.
			rDiff.AddDiff(isCorrect ? "{0} is different: '{1}' - '{2}', set to '{1}'" : "{0} is different: '{1}' - '{2}'", strings);

			// Fields to be added to the base are collected here and added after the loop, because
			// adding to baseDef.Fields while enumerating its values would invalidate the
			// enumeration.
			var fldList = new List<MDR.FieldMetaData>();
			foreach (var fw in baseDef.Fields.Values)
			{
				if (memberDef.Fields.ContainsKey(fw.FieldName))
				{
					var fdiff = new DiffReport();
					var fi = memberDef.Fields[fw.FieldName];
					MemberBaseChanges flds = ReportDiff(fw, fi, fdiff, isCorrect);
					// The doubled braces survive the first format. For a field "Status" the
					// template becomes "Property Status: {0} is different '{1}' - '{2}', fixed",
					// which is then filled for each row.
					fdiff.AddDiff(string.Format(CultureInfo.InvariantCulture , isCorrect
							? "Property {0}: {{0}} is different '{{1}}' - '{{2}}', fixed"
							: "Property {0}: {{0}} is different '{{1}}' - '{{2}}'", fw.FieldName), strings);
					ret.Merge(flds);
					// Link helper fields referenced by the member's link must exist on the base. A
					// missing one is copied from the member only when correcting and when the
					// member actually has it.
					if (fi.Link != null)
					{
						if (!string.IsNullOrEmpty(fi.Link.LinkCategoryFieldRef))
						{
							if (!baseDef.Fields.ContainsKey(fi.Link.LinkCategoryFieldRef))
							{
								if (isCorrect && memberDef.Fields.ContainsKey(fi.Link.LinkCategoryFieldRef))
								{
									ret.bBaseChanged = true;
									fldList.Add(memberDef.Fields[fi.Link.LinkCategoryFieldRef]);
								}
								strings.Add(string.Format(CultureInfo.InvariantCulture , isCorrect
										? "Property {0}: LinkCategory - {1} property is not found in base object, added"
										: "Property {0}: LinkCategory - {1} property is not found in base object", fw.FieldName, fi.Link.LinkCategoryFieldRef));
							}
							if (!memberDef.Fields.ContainsKey(fi.Link.LinkCategoryFieldRef))
							{
								strings.Add(string.Format(CultureInfo.InvariantCulture , "Property {0}: LinkCategory - {1} property is not found in member object"
										, fw.FieldName, fi.Link.LinkCategoryFieldRef));
							}
						}
						if (!string.IsNullOrEmpty(fi.Link.LinkIdFieldRef))
						{
							if (!baseDef.Fields.ContainsKey(fi.Link.LinkIdFieldRef))
							{
								if (isCorrect && memberDef.Fields.ContainsKey(fi.Link.LinkIdFieldRef))
								{
									ret.bBaseChanged = true;
									fldList.Add(memberDef.Fields[fi.Link.LinkIdFieldRef]);
								}
								strings.Add(string.Format(isCorrect
										? "Property {0}: LinkRecID - {1} property is not found in base object, added"
										: "Property {0}: LinkRecID - {1} property is not found in base object", fw.FieldName, fi.Link.LinkIdFieldRef));
							}
							if (!memberDef.Fields.ContainsKey(fi.Link.LinkIdFieldRef))
							{
								strings.Add(string.Format(CultureInfo.InvariantCulture , "Property {0}: LinkRecID - {1} property is not found in base object"
										, fw.FieldName, fi.Link.LinkIdFieldRef));
							}
						}
					}

					// Companion fields named Field_RecID, Field_Category and Field_Valid that
					// exist only in the member are queued for the base in the same way. For a
					// field "Owner" the names checked are "Owner_RecID", "Owner_Category" and
					// "Owner_Valid".
					if (memberDef.Fields.ContainsKey(fw.FieldName + "_RecID") && !baseDef.Fields.ContainsKey(fw.FieldName + "_RecID"))
					{
						if (isCorrect)
						{
							ret.bBaseChanged = true;
							fldList.Add(memberDef.Fields[fw.FieldName + "_RecID"]);
						}
						strings.Add(string.Format(isCorrect
								? "Property {0}: {0}_RecID property is not found in base object, added"
								: "Property {0}: {0}_RecID property is not found in base object", fw.FieldName));
					}
					if (memberDef.Fields.ContainsKey(fw.FieldName + "_Category") && !baseDef.Fields.ContainsKey(fw.FieldName + "_Category"))
					{
						if (isCorrect)
						{
							ret.bBaseChanged = true;
							fldList.Add(memberDef.Fields[fw.FieldName + "_Category"]);
						}
						strings.Add(string.Format(isCorrect
								? "Property {0}: {0}_Category property is not found in base object, added"
								: "Property {0}: {0}_Category property is not found in base object", fw.FieldName));
					}
					if (memberDef.Fields.ContainsKey(fw.FieldName + "_Valid") && !baseDef.Fields.ContainsKey(fw.FieldName + "_Valid"))
					{
						if (isCorrect)
						{
							ret.bBaseChanged = true;
							fldList.Add(memberDef.Fields[fw.FieldName + "_Valid"]);
						}
						strings.Add(string.Format(isCorrect
								? "Property {0}: {0}_Valid property is not found in base object, added"
								: "Property {0}: {0}_Valid property is not found in base object", fw.FieldName));
					}

				}
				else
				{
					if (isCorrect)
					{
						ret.bMemberChanged = true;
						// The member receives the base's own FieldMetaData instance, so later
						// edits to it show up in both definitions.
						memberDef.Fields.Add(fw.FieldName, fw);
					}
					strings.Add(string.Format(isCorrect ? "Property {0} is not found in member, added" : "Property {0} is not found in member", fw.FieldName));

				}
			}

			// Deferred additions to the base happen here, after the field enumeration has
			// finished.
			foreach (var item in fldList)
				baseDef.Fields.Add(item.FieldName, item);

			foreach (var fw in baseDef.Relationships)
			{
				if (memberDef.Relationships.ContainsKey(fw.Key))
				{
					var rdiff = new DiffReport();
					var ri = memberDef.Relationships[fw.Key];
					ReportDiff(fw.Value, ri, rdiff, isCorrect);
					rdiff.AddDiff(string.Format(isCorrect ? "Relationship {0} ({1}): {{0}} is different  '{{1}}' - '{{2}}', set to '{{1}}'"
									: "Relationship {0} ({1}): {{0}} is different  '{{1}}' - '{{2}}'", fw.Key, fw.Value.DesignerName), strings);
					// Here rdiff.Count decides the member flag whether or not correction was
					// requested.
					if (rdiff.Count > 0)
						ret.bMemberChanged = true;
				}
				else
				{
					if (isCorrect)
					{
						ret.bMemberChanged = true;
						memberDef.Relationships.Add(fw.Key, fw.Value);
					}
					strings.Add(string.Format(isCorrect ? "Relationship {0} ({1}) is not found in member object, added"
									: "Relationship {0} ({1}) is not found in member object", fw.Key, fw.Value.DesignerName));
				}
			}
			foreach (var fw in baseDef.CalculatedRules)
			{
				if (memberDef.CalculatedRules.ContainsKey(fw.Key))
				{
					var ri = memberDef.CalculatedRules[fw.Key];
					var rdiff = new DiffReport();
					// Calculated rules are only reported, with correction switched off and no
					// flags set. Differences in expressions are listed as "exp" placeholders.
					ReportDiff(fw.Value, ri, "Calculated", rdiff, false);
					if (fw.Value.CalculatedExpression == null)
					{
						if (ri.CalculatedExpression != null)
							rdiff.Add(new string[]{"Calculate expression", "null", "not null"});
					}
					else if (ri.CalculatedExpression == null)
					{
						rdiff.Add(new string[] { "Calculate expression", "not null", "null" });
					}
					else if (!ExpressionUtils.ExpressionEquals(fw.Value.CalculatedExpression, ri.CalculatedExpression))
					{
						rdiff.Add(new string[] { "Calculate expression", "exp", "exp" });
					}
					rdiff.AddDiff(string.Format(CultureInfo.InvariantCulture , "Property {0}: Calculated rule: {{0}} is different  '{{1}}' - '{{2}}'",
						fw.Key), strings);
				}
				else
				{
					strings.Add(string.Format(CultureInfo.InvariantCulture , "Property {0}: Calculated rule is not found in member object", fw.Key));
				}
			}

			// Also reports rules that exist only in the member for a field the base has, which the
			// base-driven loop above cannot see.
			foreach (var key in memberDef.CalculatedRules.Keys)
			{
				if (baseDef.Fields.ContainsKey(key) && !baseDef.CalculatedRules.ContainsKey(key))
				{
					strings.Add(string.Format(CultureInfo.InvariantCulture , "Property {0}: Calculated rule is not found in base object - defined only in member", key));

				}
			}
			report.AddRange(strings);

			return ret;

		}
		/// <summary>
		/// Tells DoesReference how to read a field reference: This means plain names on the current
		/// object, Other means "(other)"-prefixed names on the far side of a relationship, and
		/// Related means only the bracketed "[Table#Sub.Tag]Field" form.
		/// </summary>
		public enum ObjectReference
		{
			This, Other, Related
		}
		/// <summary>
		/// Returns true when exp names one of fields under the given reading. For This, an
		/// unprefixed name must be in the set, and bracketed or "(other)" names return false at
		/// once. For Other, "(other)X" is decided by X alone. In every remaining case a bracketed
		/// reference counts when otherObject starts with its table part and its field is in the
		/// set. Example: "[Order#.Items]Qty" with otherObject "Order#Web" and fields {"Qty"} gives
		/// true.
		/// </summary>
		public static bool DoesReference(string exp, ObjectReference objectReference, string otherObject, HashSet<string> fields)
		{
			if (exp == null)
				return false;
			if (objectReference == ObjectReference.This)
			{
				if (exp.StartsWith("[", StringComparison.Ordinal) || exp.StartsWith("(other)", StringComparison.Ordinal))
					return false;
				else if (fields.Contains(exp))
					return true;
			}
			else if (objectReference == ObjectReference.Other)
			{
				if (exp.StartsWith("(other)"))
				{
					if (fields.Contains(exp.Substring(7)))
						return true;
					else
						return false;
				}
			}
			if (otherObject != null)
			{
				var m = reRelatedField.Match(exp);
				if (m.Success && otherObject.StartsWith(m.Groups[1].Value)
								&& fields.Contains(m.Groups[3].Value))
					return true;
			}
			return false;
		}

		/// <summary>
		/// True when any field reference of the expression matches under DoesReference. A null
		/// expression or a null FieldRefs list is treated as referencing nothing.
		/// </summary>
		private static bool DoesAffectExpression(MDR.ReadOnly.IExpressionMetaData exp, ObjectReference objectReference
						, string otherObject, HashSet<string> fields)
		{
			if (exp == null || exp.FieldRefs == null)
				return false;
			return exp.FieldRefs.Any(fr => DoesReference(fr, objectReference, otherObject, fields));
		}

		/// <summary>
		/// Adds warnings to result for every relationship and rule of tableRef that uses fields
		/// (rmFls) of relatedTable that are about to be removed. Relationships being removed
		/// themselves (rmRels) are skipped. An unreadable table or a malformed reference records an
		/// error, sets result.Ok to false and stops. Only warnings are produced; no metadata is
		/// changed.
		/// </summary>
		public static void ProcessAffectedTable(string tableRef, string relatedTable, HashSet<string> rmFls
						, HashSet<string> rmRels, ISessionContext context, DataLayer.IConnection connection
						, DataLayer.DbMaintenance.DBMaintain.SyncResult result)
		{
			var table = DataLayer.Meta.Writable.Get<MDR.TableMetaData>(tableRef, context);
			if (table == null)
			{
				result.AddError(string.Format(CultureInfo.InvariantCulture, "Unable to get access to {0} object.", tableRef));
				result.Ok = false;
				return;
			}
			Match m = reTable.Match(relatedTable);
			if (!m.Success)
			{
				result.AddError(string.Format(CultureInfo.InvariantCulture, "Malformed table reference - {0}.", relatedTable));
				result.Ok = false;
				return;
			}
			// relatedTableBase lets relationships aimed at the base ("Order#") match as well as
			// those aimed at the exact subtype ("Order#Web").
			var relatedTableBase = m.Groups[1].Value;
			m = reTable.Match(tableRef);
			if (!m.Success)
			{
				result.AddError(string.Format(CultureInfo.InvariantCulture, "Malformed table reference - {0}.", tableRef));
				result.Ok = false;
				return;
			}
			var tableBase = m.Groups[1].Value;
			m = reTableToDisplay.Match(tableRef);
			if (!m.Success)
			{
				result.AddError(string.Format(CultureInfo.InvariantCulture, "Malformed table reference - {0}.", tableRef));
				result.Ok = false;
				return;
			}
			// tn is the readable name used in messages: "Order#Web" becomes "Order.Web", and
			// "Order#" becomes "Order".
			var tn = m.Groups[1].Value;
			if (m.Groups[2].Value.Length > 0)
				tn += "." + m.Groups[2].Value;
			foreach (var kvp in table.Relationships)
			{
				var rel = kvp.Value;
				m = reRelationship.Match(kvp.Key);
				if (m.Success)
				{
					var objectReference = ObjectReference.Related;
					// Relationships pointing at the related table are read from the far side:
					// their foreign key fields and "(other)" references are checked against the
					// removed fields. Relationships to other tables keep the Related reading, so
					// only bracketed references that go through relatedTable count.
					if (m.Groups[1].Value == relatedTable || m.Groups[1].Value == relatedTableBase)
					{
						// Relationships being removed are skipped, whether they are keyed under
						// the exact table reference or its base plus the tag.
						if (rmRels.Contains(tableRef + "." + rel.Tag) || rmRels.Contains(tableBase + "." + rel.Tag))
							continue;
						if (rel.Implementation == MDR.RelationshipImplementation.Embedded && rel.ForeignKey != null)
						{
							if (DoesReference(rel.ForeignKey.FKCategoryField, ObjectReference.Other, null, rmFls) ||
								DoesReference(rel.ForeignKey.FKField, ObjectReference.Other, null, rmFls) ||
								DoesReference(rel.ForeignKey.PKField, ObjectReference.Other, null, rmFls))
							{
								result.AddWarning(string.Format(CultureInfo.InvariantCulture, "Foreign Key for {0} relationship of {1} will become invalid.",
									rel.DesignerName, tn));
							}
						}
						objectReference = ObjectReference.Other;
					}
					if (DoesAffectExpression(rel.Condition, objectReference, relatedTable, rmFls))
					{
						result.AddWarning(string.Format(CultureInfo.InvariantCulture, "Condition for {0} relationship of {1} will become invalid.",
							rel.DesignerName, tn));
					}
					if (rel.UpdateFields != null)
					{
						foreach (var uf in rel.UpdateFields)
						{
							if (DoesReference(uf.LeftField, objectReference, relatedTable, rmFls)
								|| DoesReference(uf.RightField, objectReference, relatedTable, rmFls))
							{
								result.AddWarning(string.Format(CultureInfo.InvariantCulture, "Update Fields for {0} relationship of {1} will become invalid.",
									rel.DesignerName, tn));
								// One warning per relationship and category is enough, so the scan
								// stops at the first matching update field.
								break;
							}
						}
					}
					if (rel.IncludeObjectsFromFields != null)
					{
						foreach (var o in rel.IncludeObjectsFromFields)
							if (DoesReference(o.Field, objectReference, relatedTable, rmFls))
							{
								result.AddWarning(string.Format(CultureInfo.InvariantCulture, "IncludeObjectFromFields for {0} relationship of {1} will become invalid.",
									rel.DesignerName, tn));
								break;
							}
					}
				}
			}
			// Rules can only reach another table through bracketed references, so every rule
			// expression is checked with the Related reading.
			var rule = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.IRuleMetaData>(tableRef, context);
			if (rule != null)
			{
				foreach (var x in rule.DefaultValues)
				{
					if (DoesAffectExpression(x.Expression, ObjectReference.Related, relatedTable, rmFls))
					{
						result.AddWarning(string.Format(CultureInfo.InvariantCulture, "Default Rule for {0} of {1} will become invalid.",
							x.FieldName, tn));
					}
				}
				foreach (var x in rule.BeforeSaveValues)
				{
					if (DoesAffectExpression(x.Expression, ObjectReference.Related, relatedTable, rmFls))
						result.AddWarning(string.Format(CultureInfo.InvariantCulture, "BeforeSave Rule for {0} of {1} will become invalid.",
							x.FieldName, tn));
				}
				foreach (var x in rule.AutoFill)
				{
					foreach (var y in x.Value)
					{
						if (DoesAffectExpression(y.Value.AutoFillExpression, ObjectReference.Related, relatedTable, rmFls))
							result.AddWarning(string.Format(CultureInfo.InvariantCulture, "Autofill Rule for {0} of {1} will become invalid.",
								y.Key, tn));
					}
				}
				foreach (var x in rule.ReadOnlyExpressions)
				{
					if (DoesAffectExpression(x.Value, ObjectReference.Related, relatedTable, rmFls))
						result.AddWarning(string.Format(CultureInfo.InvariantCulture, "ReadOnly Rule for {0} of {1} will become invalid.",
						x.Key, tn));
				}
				foreach (var x in rule.RequiredExpressions)
				{
					if (DoesAffectExpression(x.Value, ObjectReference.Related, relatedTable, rmFls))
						result.AddWarning(string.Format(CultureInfo.InvariantCulture, "Required Rule for {0} of {1} will become invalid.",
						x.Key, tn));
				}
				if (rule.FinalStateRule != null && DoesAffectExpression(rule.FinalStateRule.Expression, ObjectReference.Related, relatedTable, rmFls))
					result.AddWarning(string.Format(CultureInfo.InvariantCulture, "Object read only  Rule for {0} will become invalid.",
						tn));

			}
		}
		/// <summary>
		/// Runs the pre-save step for a designer edit without saving it. It deserializes the
		/// definition and the new field definitions. The index sync method falls back to None when
		/// the string is null or not a member name, because Enum.TryParse returns false then.
		/// Depending on EnableNewBoHandling, it calls either CompositeTable.PreApplyChanges or
		/// BoMetadataController.UpdateBoChanges. Only the first of these receives newRel2Conds. The
		/// result is filled by whichever callee runs.
		/// </summary>
		public static DDLResult PreSaveBusinessObject(
			DataLayer.ISessionContext context
			, string objDef
			, Dictionary<string, string> newConds
			, Dictionary<string, string> newRel2Conds
			, List<string> newFieldDefs
			, DateTime lastModified, DateTime baseModified
			, Dictionary<string, string> convFields
			, string indexesSyncMethod = null
			)
		{
			MDR.TableMetaData tableMeta = JsonSerializer.Instance.Deserialize<MDR.TableMetaData>(objDef);
			var newFieldMds = newFieldDefs.Select(f => JsonObject.JsonToObject<MDR.FieldMetaData>(f))
				.ToList();
			var result = new DDLResult { Ok = true };
			DBMaintain.SyncIndexMethod indexMethod;
			if (!Enum.TryParse(indexesSyncMethod, out indexMethod))
				indexMethod = DBMaintain.SyncIndexMethod.None;
			using (var conn = new DataLayer.Connection(context))
			{
				if (!BoMetadataController.EnableNewBoHandling)
				{
					var compositeTable = new CompositeTable(context, conn, false);
					compositeTable.PreApplyChanges(tableMeta, newConds, newRel2Conds, newFieldMds, lastModified,
					baseModified, convFields, result, indexMethod);
					return result;
				}

				// In the new path the new fields are merged into the definition before the
				// controller sees it, instead of being passed separately.
				newFieldMds.ForEach(f => { tableMeta.Fields.Add(f.FieldName, f); });
				var boMetadataController = new BoMetadataController(context, conn, true);
				boMetadataController.UpdateBoChanges(tableMeta, newConds, lastModified, baseModified, convFields, result, indexMethod);

			}
			return result;
		}

		/// <summary>
		/// save table definition in designer
		/// </summary>
		/// <param name="context">User session context</param>
		/// <param name="tableRef">business object definition object</param>
		/// <returns></returns>
		public static DDLResult SaveBusinessObject(
			DataLayer.ISessionContext context
			, string tableRef
			, Dictionary<string, string> newConds
			, Dictionary<string, string> newRel2Conds
			, List<string> newFieldDefs
			, DateTime lastModified, DateTime baseModified
			, string indexesSyncMethod = null
			)
		{
			// Deserializes the JSON definition and delegates to the typed overload with validation
			// enabled.
			var objDef = JsonSerializer.Instance.Deserialize<MDR.TableMetaData>(tableRef);
			return SaveBusinessObject(context, objDef, newConds, newRel2Conds, newFieldDefs, lastModified, baseModified, false, indexesSyncMethod);
		}
		/// <summary>
		/// save table definition in designer
		/// </summary>
		/// <param name="context">User session context</param>
		/// <param name="tableMeta">business object definition object</param>
		/// <returns></returns>
		public static DDLResult SaveBusinessObject(
			DataLayer.ISessionContext context
			, MDR.TableMetaData tableMeta
			, Dictionary<string, string> newConds
			, Dictionary<string, string> newRel2Conds
			, List<string> newFieldDefs
			, DateTime lastModified, DateTime baseModified
			, bool ignoreValidation = false
			, string indexesSyncMethod = null
			)
		{
			// Saves a designer definition. Legacy path: reject changed relationship tags, copy
			// Unique from non-stored link fields to their record-id fields, update currency
			// validation, then apply through CompositeTable. New path: merge the new fields, apply
			// Rel2 conditions and update through BoMetadataController. Either path reloads the
			// definition into result on success and clears the pure validation list cache when the
			// object is one.
			var newFieldMds = newFieldDefs.Select(f => JsonObject.JsonToObject<MDR.FieldMetaData>(f))
				.ToList();
			var result = new DDLResult { Ok = true };
			DBMaintain.SyncIndexMethod indexMethod;
			if (!Enum.TryParse(indexesSyncMethod, out indexMethod))
				indexMethod = DBMaintain.SyncIndexMethod.None;

			if (!BoMetadataController.EnableNewBoHandling)
			{
				ThrowExceptionIfRelationshipTagWasChanged(tableMeta, context);

				foreach (var fld in tableMeta.Fields.Values.Where(f => !f.Stored && f.IsLinkField()))
				{
					// A link field without Link metadata uses the naming convention
					// "<field>_RecID" ("Owner" gives "Owner_RecID"). Otherwise the link names its
					// id field explicitly.
					var recIdFld = fld.Link == null
									  ? tableMeta.Fields[fld.FieldName + "_RecID"]
									  : tableMeta.Fields[fld.Link.LinkIdFieldRef];
					if (recIdFld != null)
						recIdFld.Unique = fld.Unique;
				}
				using (var conn = new DataLayer.Connection(context))
				{
					var compositeTable = new CompositeTable(context, conn, ignoreValidation);
					compositeTable.UpdateCurrencyValidation(tableMeta, newFieldMds, context, conn);
					var td = compositeTable.ApplyChanges(tableMeta, newConds, newRel2Conds, newFieldMds
										, lastModified, baseModified, result, new HashSet<string>(), indexMethod);
					if (td != null)
					{
						// Passing a single true here sets includeParent, so a group member's base
						// definition is reloaded too.
						result = GetObjectDefinition(context, tableMeta.TableRef, result, true);
						if (td.PureValidationObject)
						{
							DataLayer.ValidationListDataController.ResetPureValidationListCache(
								context
								, new[] { td.TableRef });
						}
					}
				}
			}
			else
			{
				newFieldMds.ForEach(f => { tableMeta.Fields.Add(f.FieldName, f); });
				using (var conn = new DataLayer.Connection(context))
				{
					// Rel2 conditions are applied first, and a false return stops the save before
					// BoMetadataController runs. The result already holds the reason.
					if (newRel2Conds != null && !new CompositeTable(context, conn).ApplyRel2Conditions(tableMeta, newRel2Conds, result))
						return result;
					var boMetadataController = new BoMetadataController(context, conn, false);
					var td = boMetadataController.UpdateBoChanges(tableMeta, newConds, lastModified, baseModified, new Dictionary<string, string>(), result, indexMethod);
					if (td != null)
					{
						result = GetObjectDefinition(context, tableMeta.TableRef, result, true);
						if (td.PureValidationObject)
						{
							DataLayer.ValidationListDataController.ResetPureValidationListCache(
								context
								, new[] { td.TableRef });
						}
					}
				}
				
			}
			return result;
		}

		private static void ThrowExceptionIfRelationshipTagWasChanged(MDR.ReadOnly.ITableMetaData newTableMetaData, ISessionContext context)
		{
			// Sessions with the SkipTypeCheck perk bypass the tag check entirely.
			if ((context.SessionPerks() & SessionPerks.SkipTypeCheck) == SessionPerks.SkipTypeCheck)
			{
				return;
			}

			IEnumerable<string> changedRelationshipIds = GetRelationshipsWithChangedTags(newTableMetaData, context);
			if (changedRelationshipIds.Any())
			{
				// Lists every affected relationship key, comma separated, and the user is asked to
				// reopen the object.
				throw new UserInterfaceException(S._E("The following relationships have changed internal reference name: {0}. Please close and reopen the object.",
				                                 new object[] { string.Join(",", changedRelationshipIds) }));
			}
		}

		private static IEnumerable<string> GetRelationshipsWithChangedTags(MDR.ReadOnly.ITableMetaData newTableMetaData, ISessionContext context)
		{
			// Only relationships present in both the stored and the edited definition are
			// compared, so added or removed ones are never reported. The sequence is lazy and is
			// evaluated once by Any and again by string.Join.
			MDR.ReadOnly.ITableMetaData oldTableMetaData = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(newTableMetaData.TableRef, context);
			return oldTableMetaData.Relationships.Keys.Where(k => newTableMetaData.Relationships.ContainsKey(k) && newTableMetaData.Relationships[k].Tag != oldTableMetaData.Relationships[k].Tag);
		}

		/// <summary>
		/// This is the updated internal business object information fetch function to avoid breaking order fetch
		/// and mess up other modules with accidental changes for difference accessors.
		/// </summary>
		/// <param name="context">SessionContext</param>
		/// <param name="def">Metaddata initilized from file or transactions. 
		/// Readonly version of definition just used to output to designer UI</param>
		/// <returns></returns>
		private static string GetObjectDefinition(DataLayer.ISessionContext context, MDR.ReadOnly.ITableMetaData def, DDLResult result, bool includeDbIndexes = false)
		{
			// join condition defined per reference are returned
			var rel2 = DataLayer.MetadataUtils.GetLocalRelationships(def, context)
				.Select(kvp => new KeyValuePair<string, MDR.ReadOnly.IRel2MetaData>(kvp.Key, kvp.Value));
			// Relationships, Rel2 entries and link fields whose target object is disabled by the
			// module filter are collected into separate hidden lists. The designer receives these
			// lists next to the normal definition.
			var hDict = new Dictionary<string, MDR.ReadOnly.IRelationshipMetaData>();
			var hRel2Dict = new Dictionary<string, MDR.ReadOnly.IRel2MetaData>();
			var dictionary = new Dictionary<string, MDR.ReadOnly.IRel2MetaData>();
			var hFieldDict = new Dictionary<string, MDR.ReadOnly.IFieldMetaData>();
			var inheritedObjectNameDict = new Dictionary<string, MDR.ObjectType>();
			foreach (var refs in def.Relationships.Keys)
			{
				if (DataLayer.Modularization.ModuleMetaDataFilter.Instance.IsDisabledObject(DataLayer.TableExtension.TableRefFromRelationshipKey(refs), context))
				{
					hDict.Add(refs, def.Relationships[refs]);
				}
			}
			// Rel2 entries are split: disabled targets go to hiddenRel2 and the rest to the
			// dictionary that later replaces the serialized Rel2, so hidden Rel2 entries do not
			// appear twice. Hidden relationships, in contrast, also stay in the serialized
			// Relationships.
			foreach (var kvp in rel2)
			{
				var name = kvp.Key;
				var md = kvp.Value;
				if (DataLayer.Modularization.ModuleMetaDataFilter.Instance.IsDisabledObject(md.TableRefThere, context))
				{
					hRel2Dict.Add(name, md);
				}
				else
				{
					dictionary.Add(name, md);
				}

			}
			foreach (var key in def.Fields.Keys)
			{
				if (def.Fields[key].Link != null && DataLayer.Modularization.ModuleMetaDataFilter.Instance.IsDisabledObject(def.Fields[key].Link.LinkTableRef, context))
				{
					hFieldDict.Add(key, def.Fields[key]);

				}
			}
			// A JSON round-trip yields a mutable copy of the read-only definition, so rewriting
			// conditions below leaves the cached metadata untouched. The revision is then set
			// explicitly from def.
			var clone = JsonObject.JsonToObject<MDR.TableMetaData>(JsonObject.ObjectToJson(def));
			clone.TenantMetaRevision = def.TenantMetaRevision;
			clone.Rel2 = rel2.ToDictionary(kvp => kvp.Key, kvp => (MDR.Rel2MetaData)kvp.Value);

			foreach (var kvp in clone.Relationships)
			{
				if (clone.Relationships.ContainsKey(kvp.Key))
				{
					var md = clone.Relationships[kvp.Key];
					if (md.Condition != null)
					{
						// Conditions are wrapped in DesignerExpressionMetaData built with the
						// session context before serialization.
						md.Condition = new DesignerExpressionMetaData(md.Condition, context);
					}

				}

				//check if there is any DERIVED objects references defined by hereCategory. To populate derived objects list in Ul typeRef dropdown
				if (kvp.Value.ForeignKey != null)
				{

					// For each relationship with a foreign key, the target object is loaded. If it
					// is a base type, its object type is recorded once under its TableRef, giving
					// the UI the list of derived-object sources.
					var thereDef = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(DataLayer.TableExtension.TableRefFromRelationshipKey(kvp.Key), context);
					if (DataLayer.TableExtension.IsBaseType(thereDef) && !inheritedObjectNameDict.ContainsKey(thereDef.TableRef))
					{
						inheritedObjectNameDict.Add(thereDef.TableRef, thereDef.ObjectType);
					}
				}
			}

			if (includeDbIndexes)
				clone.IncludeSchemaIndexes(context);
			// The clone is serialized to a dictionary and extra designer keys are overlaid. "Rel2"
			// is overwritten with the non-hidden entries only, and "TenantMetaRevision" is emitted
			// as a string.
			var json = JsonObject.JsonToDictionary(JsonObject.ObjectToJson(clone));
			json["LastModified"] = def.LastModified;
			json["hiddenRelationships"] = hDict;
			json["hiddenRel2"] = hRel2Dict;
			json["Rel2"] = dictionary;
			json["hiddenFields"] = hFieldDict;
			json["IsPureValidationObjectReadOnly"] = def.PureValidationObject;
			json["objectTypes"] = inheritedObjectNameDict;
			json["TenantMetaRevision"] = def.TenantMetaRevision.ToString();

			return JsonObject.DictionaryToJson(json);
		}

		public static DDLResult GetObjectDefinition(DataLayer.ISessionContext context, string tableRef, DDLResult result, bool includeParent = false, bool includeDbIndexes = false)
		{
			// RecIdLength is taken from the length of a freshly generated id, so the UI sizes
			// record-id fields the same way the data layer does.
			result.RecIdLength = DataLayer.ODB.NewGuid(context.ApplicationID()).Length;

			// An empty tableRef returns early with editing of system items disabled and no
			// TableDef. This serves a brand-new, unsaved object.
			if (string.IsNullOrEmpty(tableRef))
			{
				result.SystemEditingAllowed = false;
				return result;
			}

			result.SystemEditingAllowed = AppDesignCtrl.IsSuperAdmin(context);

			var def = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(tableRef, context);

			if (def == null)
			{
				// A reference that cannot be resolved throws a user-facing exception instead of
				// returning an empty result.
				throw new UserInterfaceException(S._E("Business object {0} does not exist.", new object[] { tableRef }));
			}

			result.TableDef = GetObjectDefinition(context, def, result, includeDbIndexes);

			// The base definition is added only for group members, and only when the caller asks
			// for it.
			if (def.IsGroupMember() && includeParent)
			{
				var parentDef = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(def.GroupBaseTableRef(), context);
				if (parentDef == null)
				{
					throw new UserInterfaceException(S._E("Parent business object of {0} does not exist.", new object[] { tableRef }));
				}

				result.BaseTableDef = GetObjectDefinition(context, parentDef, result, includeDbIndexes);
			}

			if (def.ExternalData != null)
			{
				result.TableSettings = DataLayer.MetadataUtils.GetTableSettings(tableRef, context);
			}
			return result;
		}

		public static IEnumerable<ValidationResult> ValidateBusinessObject(
			DataLayer.ISessionContext context,
			string objDef,
			string validationlistDefs,
			string rules)
		{
			// Deserializes the candidate definition. Empty strings for validation lists or rules
			// are passed to the validator as null instead of empty objects.
			var tableDef = JsonObject.JsonToObject<MDR.TableMetaData>(objDef);
			List<MDR.ValidationListDefinition> validationListDefs = null;
			if (!string.IsNullOrEmpty(validationlistDefs))
				validationListDefs = JsonObject.JsonToTypedList<MDR.ValidationListDefinition>(validationlistDefs);

			MDR.RuleMetaData rulesDef = null;
			if (!string.IsNullOrEmpty(rules))
				rulesDef = JsonObject.JsonToObject<MDR.RuleMetaData>(rules);

			using (var conn = new DataLayer.Connection(context))
				return BusinessObjectValidator.ValidateWithResult(tableDef, validationListDefs, rulesDef, conn, context);

		}

		/// <summary>
		/// This API saves the new business object to the database
		/// </summary>
		/// <param name="context">Session</param>
		/// <param name="objDef">Object Definition</param>
		/// <param name="newConds">Join conditions for relationship(s)</param>
		/// <returns></returns>
		public static DDLResult CreateBusinessObject(
			DataLayer.ISessionContext context
			, string objDef
			, Dictionary<string, string> newConds
			, DateTime baseModified)
		{
			// Creates a new object from designer JSON through CompositeTable or
			// BoMetadataController, depending on EnableNewBoHandling. When creation returns a
			// definition, the response is the freshly reloaded definition, including the base for
			// group members. Otherwise the result holds whatever errors the callee recorded.
			var tableMeta = JsonSerializer.Instance.Deserialize<MDR.TableMetaData>(objDef);
			var result = new DDLResult { Ok = true };
			using (var connection = new DataLayer.Connection(context))
			{
				if (!BoMetadataController.EnableNewBoHandling)
				{
					var ct = new CompositeTable(context, connection, false);
					ct.UpdateCurrencyValidation(tableMeta, null, context, connection);
					var newTd = ct.CreateBusinessObject(tableMeta, newConds, baseModified, result, true);
					if (newTd != null)
						return GetObjectDefinition(context, newTd.TableRef, result, true);
					return result;
				}

				var boMetadataController = new BoMetadataController(context, connection, false);
				var newTableMeta = boMetadataController.CreateBo(tableMeta, newConds, baseModified, result);

				if (newTableMeta != null)
					return GetObjectDefinition(context, newTableMeta.TableRef, result, true);
				return result;
			}

		}

		public static RelationDesignerData2 GetRelationDesignerData(string tableRef, string otherTableRef, ISessionContext context)
		{
			// Assembles designer data for a relationship: the field tree of this table plus the
			// related table's field definitions and relationships as text. A missing related table
			// throws ApplicationException.
			var result = new RelationDesignerData2();
			result.fieldsTree = new SaaS.WebUI.Services.FieldsTreeData {TableDef = new TableOrRef()};
			DataLayer.FillFieldTreeData.FillFieldTree(tableRef, result.fieldsTree.TableDef, context);
			var otherTable = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(otherTableRef, context);
			if (otherTable == null)
				throw new ApplicationException("Related object not found");
			result.strOtherFieldsDef = GetOtherFieldsDef(otherTable);
			result.strOtherRelationshipsDef = JsonSerializer.Instance.Serialize(otherTable.Relationships);
			return result;
		}

		private static string GetOtherFieldsDef(MDR.ReadOnly.ITableMetaData table)
		{
			// Builds a JavaScript object literal by concatenation: keys are unquoted and the
			// primary key is single-quoted without escaping, so the text is not strict JSON.
			// IsGroupObject is lowercased to give the literal true or false, and a missing
			// full-text index is written as null.
			return "{ PrimaryKeyFieldRef: '" + table.PrimaryKeyFieldRef + "', IsGroupObject: " +
					table.IsGroupBase().ToString().ToLower() +
					", Fields: " + JsonObject.ObjectToJson(table.Fields) +
					", FieldsPublicEncryption: " +
					JsonObject.ObjectToJson(table.FieldsPublicEncryption) +
					", FieldsEncryption: " +
					JsonObject.ObjectToJson(table.FieldsEncryption) +
					", ValidatedFields: " +
					JsonObject.ObjectToJson(
						table.ValidatedFields) +
					", FullTextSearchIndex: " +
					(table.FullTextSearchIndex != null
						? JsonObject.ObjectToJson(
							table.FullTextSearchIndex)
						: "null") + "}";
		}

		public static Rel2DesignerData GetRel2DesignerData(string tableRef, string rel2Name, ISessionContext context)
		{
			// Collects everything the Rel2 editor needs. The source table, the named Rel2 entry
			// and its target table must all exist, or an ApplicationException names the missing
			// piece.
			var result = new Rel2DesignerData();
			result.fieldsTree = new SaaS.WebUI.Services.FieldsTreeData {TableDef = new TableOrRef()};
			DataLayer.FillFieldTreeData.FillFieldTree(tableRef, result.fieldsTree.TableDef, context);
			var tableDef = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(tableRef, context);
			if (tableDef == null)
				throw new ApplicationException(string.Format(CultureInfo.InvariantCulture, "Business object not found: {0}"
								, tableRef));
			MDR.ReadOnly.IRel2MetaData rel2;
			if (!tableDef.Rel2.TryGetValue(rel2Name, out rel2))
				throw new ApplicationException(string.Format(CultureInfo.InvariantCulture, "Relationship {0} is not found in business object {1}"
								, rel2Name, tableRef));
			var otherTable = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(rel2.TableRefThere, context);
			if (otherTable == null)
				throw new ApplicationException(string.Format(CultureInfo.InvariantCulture, "Related business object {0} is not found for relationship {1} in business object {2}"
								, rel2.TableRefThere, rel2Name, tableRef));
			result.strOtherFieldsDef = GetOtherFieldsDef(otherTable);
			result.OtherTableDesignerName = otherTable.DesignerName;
			result.OtherTableRef = otherTable.TableRef;
			// The join condition is printed as text with "RelatedObject" passed to the printer for
			// the far side, but only when both the join condition and its expression exist.
			if (rel2.JoinCondition != null && rel2.JoinCondition.Condition != null)
				result.ConditionText = ExpressionPrinter.ExpressionToString(rel2.JoinCondition.Condition, context
								, "RelatedObject");

			if (rel2.LinkTable != null)
			{
				// Link data and constraint table designer names are filled only when their
				// references are set.
				if (rel2.LinkTable.LinkDataTableRef != null)
				{
					var linkDataTable = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(rel2.LinkTable.LinkDataTableRef, context);
					result.LinkDataTableDesignerName = linkDataTable.DesignerName;
				}
				if (rel2.LinkTable.LinkConstraintsTableRef != null)
				{
					var constraintTable = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(rel2.LinkTable.LinkConstraintsTableRef, context);
					result.LinkConstraintsTableDesignerName = constraintTable.DesignerName;
				}
			}

			result.TableIsGroupTable = tableDef.IsGroupBase();
			result.OtherTableIsGroupTable = otherTable.IsGroupBase();
			return result;
		}

		public static IEnumerable<string[]> GetAvailableKeys(DataLayer.ISessionContext context)
		{
			using (var conn = new DataLayer.Connection(context))
			{
				// Reads every key name from Frs_data_encryption_keys and wraps each as a
				// one-element array. ToList runs the query before the using block disposes the
				// connection.
				var q = new Query { Connection = conn };

				q.AddTable("Frs_data_encryption_keys", "t1");
				q.AddFields("t1.Name");

				return q.Select(r => r.tf["t1.Name"]).Select(name => new[] { (string)name }).ToList();
			}
		}

		public static IEnumerable<string[]> GetAvailablePublicKeys(DataLayer.ISessionContext context)
		{
			using (var conn = new DataLayer.Connection(context))
			{
				// Same as GetAvailableKeys, reading Frs_data_encryption_publickeys instead.
				var q = new Query { Connection = conn };

				q.AddTable("Frs_data_encryption_publickeys", "t1");
				q.AddFields("t1.Name");

				return q.Select(r => r.tf["t1.Name"]).Select(name => new[] { (string)name }).ToList();
			}
		}


		public static List<object> GetObjectLinkCountList(string tableRef, ISessionContext context)
		{
			List<object> objCountList = new List<object>();
			// Depends on the current HTTP request, converted to an ASP.NET Core context for the
			// services below, so it only works inside a request.
			Microsoft.AspNetCore.Http.HttpContext httpContext = ContextConverter.Convert(System.Web.HttpContext.Current);

			//Quick Actions
			QuickActionsService quickActionsService = new QuickActionsService(httpContext);
			var actionList = quickActionsService.GetQuickActionsListForEdit(tableRef, "onlyTemplates");

			int actionListCount = 0;
			if (actionList.Count > 0)
			{
				// Each action-list entry must be an ActionGroup, and the count is the sum of items
				// across groups: groups holding 2 and 3 items give 5.
				actionListCount = actionListCount + actionList.Select(actionItem => new { actionGroup = actionItem, actionItem })
										  .Select(a => (ActionGroup)a.actionItem)
										  .Sum(actionGroup => actionGroup.Items.Count);
			}

			//Saved Searched
			Search search = new Search(httpContext);
			var savedSearchList = search.GetSavedSearchesList(tableRef);
			int savedSearchListCount = savedSearchList.Count;

			//Validation List
			AppDesign appDesign = new AppDesign(httpContext);
			int validationListCount = (appDesign.GetBusinessObjectValidationList(tableRef)).Count();
			int rolesCount = (appDesign.GetBusinessObjectRoles(tableRef, outerEditUserRoles: true)).Count();

			// The same service is queried again with "exceptTemplates" to count the remaining
			// actions, reported as "others".
			var actionList2 = quickActionsService.GetQuickActionsListForEdit(tableRef, "exceptTemplates");
			int actionList2Count = 0;
			if (actionList2.Count > 0)
			{
				actionList2Count = actionList2Count + actionList2.Select(actionItem => new { actionGroup = actionItem, actionItem })
										 .Select(a => (ActionGroup)a.actionItem)
										 .Sum(actionGroup => actionGroup.Items.Count);
			}
			// The counts are returned as a single anonymous object inside a one-element list.
			var objCount = new
			{
				templateOrForm = actionListCount,
				saveSearch = savedSearchListCount,
				validationList = validationListCount,
				roles = rolesCount,
				others = actionList2Count
			};
			objCountList.Add(objCount);
			return objCountList;
		}
		public static IEnumerable<string[]> GetObjectForms(string tableRef, bool getDetails, string key, bool isMobile, DataLayer.ISessionContext context)
		{
			// Single-table convenience wrapper around the multi-table GetObjectForms.
			return GetObjectForms(new[] { tableRef }, getDetails, key, isMobile, context);
		}

		internal static string GetThumbInfo(string type, string table)
		{
			// Builds a colon-separated thumbnail key: ("form", "Order#") gives "form:Order#", and
			// with form name "Main" the overload below gives "form:Order#:Main".
			return string.Format("{0}:{1}", type, table);
		}
		internal static string GetThumbInfo(string type, string table, string formName)
		{
			return $"{type}:{table}:{formName}";
		}

		internal static List<string> MigrateBOFields(MDR.ReadOnly.ITableMetaData sourceMeta, MDR.TableMetaData targetMeta, IEnumerable<string> deprecatedFields)
		{
			// Collects JSON definitions of source fields the target lacks, excluding deprecated
			// and contract fields. The fields themselves are not added to targetMeta here:
			// MigrateBOMetadata passes the JSON to SaveBusinessObject as new field definitions.
			// The field's audit flag, full-text index entry and validated-field entry are copied
			// into the target immediately.
			var result = new List<string>();
			foreach (var fld in sourceMeta.Fields.Keys)
			{
				if (deprecatedFields != null && deprecatedFields.Contains(fld))
					continue;
				if (!sourceMeta.Fields[fld].IsContractField && !targetMeta.Fields.ContainsKey(fld))
				{
					var def = JsonObject.ObjectToJson(sourceMeta.Fields[fld]);
					result.Add(def);
					if (sourceMeta.AuditedFieldsAndRelationships != null && sourceMeta.AuditedFieldsAndRelationships.Contains(fld))
					{
						if (targetMeta.AuditedFieldsAndRelationships == null)
							targetMeta.AuditedFieldsAndRelationships = new List<string>();
						targetMeta.AuditedFieldsAndRelationships.Add(fld);
					}
					if (sourceMeta.FullTextSearchIndex != null && sourceMeta.FullTextSearchIndex.Fields.ContainsKey(fld))
					{
						if (targetMeta.FullTextSearchIndex == null)
							targetMeta.FullTextSearchIndex = new MDR.FullTextSearchIndexMetaData();
						var f = new MDR.FullTextSearchIndexField
						{
							TypeColumn = sourceMeta.FullTextSearchIndex.Fields[fld].TypeColumn,
							LanguageTerm = sourceMeta.FullTextSearchIndex.Fields[fld].LanguageTerm
						};
						targetMeta.FullTextSearchIndex.Fields.Add(fld, f);
					}
					if (sourceMeta.ValidatedFields != null && sourceMeta.ValidatedFields.ContainsKey(fld))
					{
						if (targetMeta.ValidatedFields == null)
							targetMeta.ValidatedFields = new Dictionary<string, MDR.ValidatedFieldMetaData>();
						// The validated-field entry is rebuilt as a new object, and its condition
						// is cast to ExpressionMetaData.
						var f = new MDR.ValidatedFieldMetaData
						{
							Condition = sourceMeta.ValidatedFields[fld].Condition as MDR.ExpressionMetaData,
							IsStateTransition = sourceMeta.ValidatedFields[fld].IsStateTransition,
							ValidatedIdFieldRef = sourceMeta.ValidatedFields[fld].ValidatedIdFieldRef,
							ValidatorRef = sourceMeta.ValidatedFields[fld].ValidatorRef
						};
						targetMeta.ValidatedFields.Add(fld, f);
					}
				}
			}
			return result;
		}

		internal static bool MigrateIsSupportedTypeConversion(DBDataType type1, DBDataType type2)
		{
			// Direction matters: only Int to BigInt and NVarChar to NText are allowed. Callers
			// test both orders to accept either side being the wider type.
			return (
					(type1 == DBDataType.Int && type2 == DBDataType.BigInt)
					||
					(type1 == DBDataType.NVarChar && type2 == DBDataType.NText)
				   );
		}

		internal static DBDataType MigrateDataType(DBDataType srcType, DBDataType tgtType)
		{
			// Returns the wider type of a supported pair in either order, for example Int with
			// BigInt gives BigInt. Any other pair keeps the target's type.
			if ((srcType == DBDataType.Int && tgtType == DBDataType.BigInt) ||
				(srcType == DBDataType.BigInt && tgtType == DBDataType.Int))
				return DBDataType.BigInt;

			if ((srcType == DBDataType.NVarChar && tgtType == DBDataType.NText) ||
				(srcType == DBDataType.NText && tgtType == DBDataType.NVarChar))
				return DBDataType.NText;

			return tgtType;
		}

		internal static void CheckIfContractField(MDR.FieldMetaData tgtF, Dictionary<string, string> contractFields)
		{
			// Records a changed contract field once per source field name, mapped to its source
			// table. If two source tables share a field name, the first one recorded is kept.
			if (tgtF.IsContractField && !contractFields.ContainsKey(tgtF.SourceFieldName))
			{
				contractFields.Add(tgtF.SourceFieldName, tgtF.SourceTableRef);
			}
		}

		internal static Dictionary<string, string> MigrateBOFieldCustomizations(MDR.ReadOnly.ITableMetaData sourceMeta, MDR.TableMetaData targetMeta, IEnumerable<string> deprecatedFields)
		{
			// Merges per-field customizations of fields present in both objects into the target,
			// mostly without removing anything: flags are OR'd, lengths and scales widened, text
			// copied when the source has some. The change log is collected in a local string. Only
			// the map of contract fields touched by a change is returned, for MigrateBOMetadata to
			// push back to their contract tables.
			var result = "";
			var contractFields = new Dictionary<string, string>();

			foreach (var fld in sourceMeta.Fields.Keys)
			{
				if (deprecatedFields != null && deprecatedFields.Contains(fld))
					continue;
				if (targetMeta.Fields.ContainsKey(fld))
				{
					var sFld = sourceMeta.Fields[fld];
					var tFld = targetMeta.Fields[fld];

					var sAudited = sourceMeta.AuditedFieldsAndRelationships != null && sourceMeta.AuditedFieldsAndRelationships.Contains(fld);
					var tAudited = targetMeta.AuditedFieldsAndRelationships != null && targetMeta.AuditedFieldsAndRelationships.Contains(fld);
					// Auditing is only ever added. A target that is audited while the source is
					// not stays audited.
					if (sAudited != tAudited)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: Audited = {1} / {2}\n", fld, sAudited, tAudited);
						if (!tAudited)
						{
							if (targetMeta.AuditedFieldsAndRelationships == null)
								targetMeta.AuditedFieldsAndRelationships = new List<string>();
							targetMeta.AuditedFieldsAndRelationships.Add(fld);
						}
					}

					if (sFld.DataType != tFld.DataType)
					{
						// A type difference outside the supported widenings throws and aborts the
						// whole migration.
						if (MigrateIsSupportedTypeConversion(sFld.DataType, tFld.DataType) || MigrateIsSupportedTypeConversion(tFld.DataType, sFld.DataType))
						{
							result += string.Format(CultureInfo.InvariantCulture, "Field {0}: DataType = {1} / {2}\n", fld, sFld.DataType, tFld.DataType);
							tFld.DataType = MigrateDataType(sFld.DataType, tFld.DataType);
							CheckIfContractField(tFld, contractFields);
						}
						else
						{
							throw new ApplicationException(string.Format("DataType {0} cannot be converted to DataType {1}", tFld.DataType.ToString(), sFld.DataType.ToString()));
						}
					}

					var sValidated = sourceMeta.ValidatedFields != null && sourceMeta.ValidatedFields.ContainsKey(fld);
					var tValidated = targetMeta.ValidatedFields != null && targetMeta.ValidatedFields.ContainsKey(fld);
					if (sValidated != tValidated)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: Validated = {1} / {2}\n", fld, sValidated, tValidated);
						if (!tValidated)
						{
							var f = new MDR.ValidatedFieldMetaData
							{
								Condition = sourceMeta.ValidatedFields[fld].Condition as MDR.ExpressionMetaData,
								IsStateTransition = sourceMeta.ValidatedFields[fld].IsStateTransition,
								ValidatedIdFieldRef = sourceMeta.ValidatedFields[fld].ValidatedIdFieldRef,
								ValidatorRef = sourceMeta.ValidatedFields[fld].ValidatorRef
							};
							if (targetMeta.ValidatedFields == null)
								targetMeta.ValidatedFields = new Dictionary<string, MDR.ValidatedFieldMetaData>();
							targetMeta.ValidatedFields.Add(fld, f);
						}
					}
					// Length and Scale only grow: source 100 against target 50 gives 100, while
					// source 30 leaves 50 unchanged.
					if (sFld.Length > tFld.Length)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: Length = {1} / {2}\n", fld, sFld.Length, tFld.Length);
						tFld.Length = sFld.Length;
						CheckIfContractField(tFld, contractFields);
					}
					if (sFld.Scale > tFld.Scale)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: Scale = {1} / {2}\n", fld, sFld.Scale, tFld.Scale);
						tFld.Scale = sFld.Scale;
						CheckIfContractField(tFld, contractFields);
					}
					if (tFld.CommonlySearched != sFld.CommonlySearched)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: CommonlySearched = {1} / {2}\n", fld, sFld.CommonlySearched, tFld.CommonlySearched);
						// The target ends up true when either side is true: source true and target
						// false gives true, and a true target is never cleared.
						tFld.CommonlySearched = tFld.CommonlySearched || sFld.CommonlySearched;
						CheckIfContractField(tFld, contractFields);
					}
					if (tFld.ComputeHash != sFld.ComputeHash)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: ComputeHash = {1} / {2}\n", fld, sFld.ComputeHash, tFld.ComputeHash);
						tFld.ComputeHash = tFld.ComputeHash || sFld.ComputeHash;
						CheckIfContractField(tFld, contractFields);
					}
					if (tFld.Description != sFld.Description)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: Description = {1} / {2}\n", fld, sFld.Description, tFld.Description);
						// Text properties are copied from the source only when it has a value, so
						// an empty source never blanks the target.
						if (!string.IsNullOrEmpty(sFld.Description))
						{
							tFld.Description = sFld.Description;
							CheckIfContractField(tFld, contractFields);
						}
					}

					if (tFld.DesignerName != sFld.DesignerName)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: DesignerName = {1} / {2}\n", fld, sFld.DesignerName, tFld.DesignerName);
						if (!string.IsNullOrEmpty(sFld.DesignerName))
						{
							tFld.DesignerName = sFld.DesignerName;
							CheckIfContractField(tFld, contractFields);
						}
					}
					if (tFld.DisplayName != sFld.DisplayName)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: DisplayName = {1} / {2}\n", fld, sFld.DisplayName, tFld.DisplayName);
						if (!string.IsNullOrEmpty(sFld.DisplayName))
						{
							tFld.DisplayName = sFld.DisplayName;
							CheckIfContractField(tFld, contractFields);
						}
					}
					// Keys matched but the names stored inside differ, which is treated as
					// inconsistent metadata and aborts.
					if (tFld.FieldName != sFld.FieldName)
					{
						throw new ApplicationException(string.Format("Unexpected field name difference encoutered: {0} != {1}", sFld.FieldName, tFld.FieldName));
					}
					// Only date/time formats are migrated. Other format kinds on the source are
					// left alone.
					var tDateFmt = tFld.Format as MDR.DateTimeFieldFormat;
					var sDateFmt = sFld.Format as MDR.DateTimeFieldFormat;
					if (sDateFmt != null)
					{
						if (tDateFmt == null)
						{
							tFld.Format = sDateFmt;
							result += string.Format(CultureInfo.InvariantCulture, "Field {0}: Format diff\n", fld);
							CheckIfContractField(tFld, contractFields);
						}
						else if (tDateFmt.DateFormat != sDateFmt.DateFormat
							|| tDateFmt.TimeFormat != sDateFmt.TimeFormat)
						{
							tFld.Format = sDateFmt;
							result += string.Format(CultureInfo.InvariantCulture, "Field {0}: Format diff\n", fld);
							CheckIfContractField(tFld, contractFields);
						}
					}

					// HideFromUI, Nullable and Stored are copied from the source outright instead
					// of being OR'd.
					if (tFld.HideFromUI != sFld.HideFromUI)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: HideFromUI = {1} / {2}\n", fld, sFld.HideFromUI, tFld.HideFromUI);
						tFld.HideFromUI = sFld.HideFromUI;
						CheckIfContractField(tFld, contractFields);
					}
					if (tFld.IsCommonlyUsed != sFld.IsCommonlyUsed)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: IsCommonlyUsed = {1} / {2}\n", fld, sFld.IsCommonlyUsed, tFld.IsCommonlyUsed);
						tFld.IsCommonlyUsed = tFld.IsCommonlyUsed || sFld.IsCommonlyUsed;
						CheckIfContractField(tFld, contractFields);
					}

					if (tFld.IsFrsOwned != sFld.IsFrsOwned)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: IsFrsOwned = {1} / {2}\n", fld, sFld.IsFrsOwned, tFld.IsFrsOwned);
						tFld.IsFrsOwned = tFld.IsFrsOwned || sFld.IsFrsOwned;
						CheckIfContractField(tFld, contractFields);
					}
					if (tFld.IsInternal != sFld.IsInternal)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: IsInternal = {1} / {2}\n", fld, sFld.IsInternal, tFld.IsInternal);
						tFld.IsInternal = tFld.IsInternal || sFld.IsInternal;
						CheckIfContractField(tFld, contractFields);
					}
					if (tFld.IsLocalizable != sFld.IsLocalizable)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: IsLocalizable = {1} / {2}\n", fld, sFld.IsLocalizable, tFld.IsLocalizable);
						tFld.IsLocalizable = tFld.IsLocalizable || sFld.IsLocalizable;
						CheckIfContractField(tFld, contractFields);
					}
					// When both fields are links, any difference in target type, id field or
					// category field is unsupported and throws.
					if (tFld.Link != null && sFld.Link != null)
					{
						if (sFld.Link.TargetType != tFld.Link.TargetType
										|| sFld.Link.LinkIdFieldRef != tFld.Link.LinkIdFieldRef
										|| sFld.Link.LinkCategoryFieldRef != tFld.Link.LinkCategoryFieldRef)
							throw new ApplicationException(string.Format("Unsupported difference in Link settings detected for field {0}", fld));
					}
					if (tFld.Nullable != sFld.Nullable)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: Nullable = {1} / {2}\n", fld, sFld.Nullable, tFld.Nullable);
						tFld.Nullable = sFld.Nullable;
						CheckIfContractField(tFld, contractFields);
					}
					if (tFld.SourceFieldName != sFld.SourceFieldName)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: SourceFieldName = {1} / {2}\n", fld, sFld.SourceFieldName, tFld.SourceFieldName);
						if (!string.IsNullOrEmpty(sFld.SourceFieldName))
						{
							tFld.SourceFieldName = sFld.SourceFieldName;
							CheckIfContractField(tFld, contractFields);
						}
					}
					if (tFld.SourceTableRef != sFld.SourceTableRef)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: SourceTableRef = {1} / {2}\n", fld, sFld.SourceTableRef, tFld.SourceTableRef);
						if (!string.IsNullOrEmpty(sFld.SourceTableRef))
						{
							tFld.SourceTableRef = sFld.SourceTableRef;
							CheckIfContractField(tFld, contractFields);
						}
					}
					if (tFld.Stored != sFld.Stored)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: Stored = {1} / {2}\n", fld, sFld.Stored, tFld.Stored);
						tFld.Stored = sFld.Stored;
						CheckIfContractField(tFld, contractFields);
					}
					if (tFld.System != sFld.System)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: System = {1} / {2}\n", fld, sFld.System, tFld.System);
						tFld.System = tFld.System || sFld.System;
						CheckIfContractField(tFld, contractFields);
					}
					if (tFld.Unique != sFld.Unique)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Field {0}: Unique = {1} / {2}\n", fld, sFld.Unique, tFld.Unique);
						tFld.Unique = tFld.Unique || sFld.Unique;
						CheckIfContractField(tFld, contractFields);
					}
					// Only annotation keys missing from the target are added. Existing target
					// values are kept even when they differ.
					if (sFld.Annotations != null)
					{
						foreach (var kv in sFld.Annotations)
						{
							if (tFld.Annotations == null)
								tFld.Annotations = new Dictionary<string, object>();
							if (!tFld.Annotations.ContainsKey(kv.Key))
							{
								result += string.Format(CultureInfo.InvariantCulture, "Field {0}: Annotation = {1} {2}\n", fld, kv.Key, kv.Value);
								tFld.Annotations.Add(kv.Key, kv.Value);
								CheckIfContractField(tFld, contractFields);
							}
						}
					}
				}
			}
			return contractFields;
		}

		internal static void MigrateBOIndexes(MDR.ReadOnly.ITableMetaData sourceMeta, MDR.TableMetaData targetMeta, IEnumerable<string> deprecatedFields, bool ignoreUnique)
		{
			// Copies source indexes the target lacks. When the target has a composite base, only
			// indexes without conditions are copied. Each copy is a clone with deprecated fields
			// removed, and ignoreUnique forces it non-unique.
			foreach (var kv in sourceMeta.Indexes.Where(p => (!targetMeta.Indexes.ContainsKey(p.Key) &&
							(targetMeta.CompositeBase == null ||
															p.Value.Conditions == null || !p.Value.Conditions.Any()
							))))
			{
				var ni = (kv.Value as MDR.IndexMetaData).Clone() as MDR.IndexMetaData;
				ni.Fields.RemoveAll(f => deprecatedFields.Contains(f.FieldRef));
				if (ignoreUnique)
					ni.Unique = false;
				targetMeta.Indexes.Add(kv.Key, ni);
			}
		}

		internal static void MigrateBORelationships(MDR.ReadOnly.ITableMetaData sourceMeta, MDR.TableMetaData targetMeta, IEnumerable<string> deprecatedFields, IEnumerable<string> deprecatedRels)
		{
			// Copies relationships the target lacks, excluding deprecated keys or designer names,
			// keys starting with "Audit_", and relationships whose foreign key, condition or
			// update left fields use a deprecated field. The audit flag of each copied
			// relationship is carried over.
			foreach (var fw in sourceMeta.Relationships.Keys.Where(k => !deprecatedRels.Contains(k)))
			{
				if (!fw.StartsWith("Audit_") && !targetMeta.Relationships.ContainsKey(fw))
				{
					var fi = sourceMeta.Relationships[fw];
					if (deprecatedRels.Contains(fi.DesignerName))
						continue;

					if (fi.ForeignKey != null && (deprecatedFields.Contains(fi.ForeignKey.PKField)
						|| deprecatedFields.Contains(fi.ForeignKey.FKField) || deprecatedFields.Contains(fi.ForeignKey.FKCategoryField)))
						continue;
					if (fi.Condition != null
									&& fi.Condition.FieldRefs.Any(f => deprecatedFields.Contains(f)))
						continue;
					if (fi.UpdateFields != null && fi.UpdateFields.Any(u => deprecatedFields.Contains(u.LeftField)))
						continue;
					var newFi = ((ICloneable)fi).Clone() as MDR.RelationshipMetaData;
					// A copied link-table relationship is always stored as many-to-many on both
					// sides.
					if (newFi.Implementation == MDR.RelationshipImplementation.LinkTable)
					{
						newFi.HereCardinality = MDR.RelationshipCardinality.Many;
						newFi.ThereCardinality = MDR.RelationshipCardinality.Many;
					}
					// An embedded foreign key with only one of PKField and FKField set aborts the
					// migration.
					if (fi.Implementation == MDR.RelationshipImplementation.Embedded
						&& fi.ForeignKey != null
						&& !BothDefinedOrUndefined(fi.ForeignKey.PKField, fi.ForeignKey.FKField))
						throw new System.ApplicationException(string.Format(CultureInfo.InvariantCulture, "Relationship {0}: both constraint fields must be either defined or not defined", fi.DesignerName));
					targetMeta.Relationships.Add(fw, newFi);
					if (sourceMeta.AuditedFieldsAndRelationships != null && sourceMeta.AuditedFieldsAndRelationships.Contains(fw))
					{
						if (targetMeta.AuditedFieldsAndRelationships == null)
							targetMeta.AuditedFieldsAndRelationships = new List<string>();
						targetMeta.AuditedFieldsAndRelationships.Add(fw);
					}
				}
			}

		}

		internal static string MigrateBORelationshipCustomizations(MDR.ReadOnly.ITableMetaData sourceMeta, MDR.TableMetaData targetMeta, IEnumerable<string> deprecatedRels)
		{
			var result = "";
			// For each relationship in both objects that IsEqual finds different, it appends one
			// line per differing property. Only some properties are merged: auditing is added, the
			// condition is copied when the source has one, and the listed boolean flags are OR'd
			// into the target. The rest are reported only. Returns the report text.
			foreach (var fw in sourceMeta.Relationships.Keys.Where(k => !deprecatedRels.Contains(k) && targetMeta.Relationships.ContainsKey(k)))
			{
				var fi = sourceMeta.Relationships[fw];
				var ri = targetMeta.Relationships[fw];
				if (!IsEqual(fi, ri))
				{
					var sAudited = sourceMeta.AuditedFieldsAndRelationships != null && sourceMeta.AuditedFieldsAndRelationships.Contains(fw);
					var tAudited = targetMeta.AuditedFieldsAndRelationships != null && targetMeta.AuditedFieldsAndRelationships.Contains(fw);
					var refName = fi.DesignerName;
					if (sAudited != tAudited)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: Audited = {1} / {2}\n", refName, sAudited, tAudited);
						if (!tAudited)
						{
							if (targetMeta.AuditedFieldsAndRelationships == null)
								targetMeta.AuditedFieldsAndRelationships = new List<string>();
							targetMeta.AuditedFieldsAndRelationships.Add(fw);
						}
					}
					if (fi.Binding != ri.Binding)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: Binding = {1} / {2}\n", refName
							, fi.Binding, ri.Binding);
					if (fi.CompositeTypeFilter != ri.CompositeTypeFilter)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: CompositeTypeFilter = {1} / {2}\n", refName
							, fi.CompositeTypeFilter, ri.CompositeTypeFilter);
					// Conditions are compared by their ToString text, with null written as "null".
					var srcCond = fi.Condition == null ? "null" : fi.Condition.ToString();
					var tgtCond = ri.Condition == null ? "null" : ri.Condition.ToString();
					if (srcCond != tgtCond)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: Condition = {1} / {2}\n", refName
							, srcCond, tgtCond);
						if (fi.Condition != null)
							ri.Condition = fi.Condition as MDR.ExpressionMetaData;
					}
					if (fi.DesignerName != ri.DesignerName)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: DesignerName = {1} / {2}\n", refName
							, fi.DesignerName, ri.DesignerName);
					if (fi.Direction != ri.Direction)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: Direction = {1} / {2}\n", refName
							, fi.Direction, ri.Direction);
					var fiFk = fi.ForeignKey == null ? "null" : fi.ForeignKey.ToString();
					var riFk = ri.ForeignKey == null ? "null" : ri.ForeignKey.ToString();
					if (fiFk != riFk)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: ForeignKey = {1} / {2}\n", refName
							, fiFk, riFk);
					if (fi.FullTextSearchIndex != ri.FullTextSearchIndex)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: FullTextSearchIndex = {1} / {2}\n", refName
						, fi.FullTextSearchIndex, ri.FullTextSearchIndex);
						ri.FullTextSearchIndex = fi.FullTextSearchIndex || ri.FullTextSearchIndex;
					}
					if (fi.HereCardinality != ri.HereCardinality)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: HereCardinality = {1} / {2}\n", refName
							, fi.HereCardinality, ri.HereCardinality);
					if (fi.HerePreventDelete != ri.HerePreventDelete)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: HerePreventDelete = {1} / {2}\n", refName
							, fi.HerePreventDelete, ri.HerePreventDelete);
						ri.HerePreventDelete = fi.HerePreventDelete || ri.HerePreventDelete;
					}
					if (fi.HereRequired != ri.HereRequired)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: HereRequired = {1} / {2}\n", refName
							, fi.HereRequired, ri.HereRequired);
						ri.HereRequired = fi.HereRequired || ri.HereRequired;
					}
					if (fi.Implementation != ri.Implementation)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: Implementation = {1} / {2}\n", refName
							, fi.Implementation, ri.Implementation);
					if (fi.IncludeObjectsFromFields != null)
					{
						if (ri.IncludeObjectsFromFields == null)
							result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: IncludeObjectsFromFields diff detected\n", refName);
						else if (fi.IncludeObjectsFromFields.Count() != ri.IncludeObjectsFromFields.Count())
							result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: IncludeObjectsFromFields {1} / {2}\n", refName
								, fi.IncludeObjectsFromFields.Count(), ri.IncludeObjectsFromFields.Count());
						else
						{
							for (var i = 0; i < fi.IncludeObjectsFromFields.Count(); i++)
							{
								if (fi.IncludeObjectsFromFields[i].Field != ri.IncludeObjectsFromFields[i].Field)
									result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: IncludeObjectsFromFields {1} / {2}\n", refName
										, fi.IncludeObjectsFromFields[i].Field, ri.IncludeObjectsFromFields[i].Field);
							}
						}
					}
					else if (ri.IncludeObjectsFromFields != null)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: IncludeObjectsFromFields diff detected\n", refName);
					if (fi.IsASymmetric != ri.IsASymmetric)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: IsASymmetric = {1} / {2}\n", refName
							, fi.IsASymmetric, ri.IsASymmetric);
					if (fi.IsCommonlyUsed != ri.IsCommonlyUsed)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: IsCommonlyUsed = {1} / {2}\n", refName
							, fi.IsCommonlyUsed, ri.IsCommonlyUsed);
						ri.IsCommonlyUsed = fi.IsCommonlyUsed || ri.IsCommonlyUsed;
					}
					if (fi.IsDeprecated != ri.IsDeprecated)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: IsDeprecated = {1} / {2}\n", refName
							, fi.IsDeprecated, ri.IsDeprecated);
						ri.IsDeprecated = fi.IsDeprecated || ri.IsDeprecated;
					}
					if (fi.LinkTableName != ri.LinkTableName)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: LinkTableName = {1} / {2}\n", refName
							, fi.LinkTableName, ri.LinkTableName);
					if (fi.OwnerTargetSubtypeFieldRef != ri.OwnerTargetSubtypeFieldRef)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: OwnerTargetSubtypeFieldRef = {1} / {2}\n", refName
							, fi.OwnerTargetSubtypeFieldRef, ri.OwnerTargetSubtypeFieldRef);
					if (fi.Tag != ri.Tag)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: Tag = {1} / {2}\n", refName
							, fi.Tag, ri.Tag);
					if (fi.TargetDefaultSubtype != ri.TargetDefaultSubtype)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: TargetDefaultSubtype = {1} / {2}\n", refName
							, fi.TargetDefaultSubtype, ri.TargetDefaultSubtype);
					if (fi.ThereCardinality != ri.ThereCardinality)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: ThereCardinality = {1} / {2}\n", refName
							, fi.ThereCardinality, ri.ThereCardinality);
					if (fi.ThereRequired != ri.ThereRequired)
					{
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: ThereRequired = {1} / {2}\n", refName
							, fi.ThereRequired, ri.ThereRequired);
						ri.ThereRequired = fi.ThereRequired || ri.ThereRequired;
					}
					if (fi.UpdateFields != null)
					{
						if (ri.UpdateFields == null)
							result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: UpdateFields diff detected\n", refName);
						else if (fi.UpdateFields.Count() != ri.UpdateFields.Count())
							result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: UpdateFields {1} / {2}\n", refName
								, fi.UpdateFields.Count(), ri.UpdateFields.Count());
						else
						{
							for (var i = 0; i < fi.UpdateFields.Count(); i++)
							{
								var fis = fi.UpdateFields[i].ToString();
								var ris = ri.UpdateFields[i].ToString();
								if (fis != ris)
									result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: UpdateFields {1} / {2}\n", refName
										, fis, ris);
							}
						}
					}
					else if (ri.UpdateFields != null)
						result += string.Format(CultureInfo.InvariantCulture, "Rel {0}: UpdateFields diff detected\n", refName);

				}
			}
			return result;
		}

		internal static void MigrateBOSearchDetails(MDR.ReadOnly.ITableMetaData sourceMeta, MDR.TableMetaData targetMeta
										  , IEnumerable<string> deprecatedFields)
		{
			// A non-null source list replaces the target's list entirely with its non-deprecated
			// entries. A null source list leaves the target's list untouched.
			if (sourceMeta.SearchPreviewFields != null)
			{
				targetMeta.SearchPreviewFields = new List<MDR.DisplayField>();
				foreach (var f in sourceMeta.SearchPreviewFields)
				{
					if (!deprecatedFields.Contains(f.FieldRef))
					{
						targetMeta.SearchPreviewFields.Add(
							new MDR.DisplayField
							{
								DisplayName = f.DisplayName,
								FieldRef = f.FieldRef
							});

					}
				}
			}
			if (sourceMeta.SearchDefaultFields != null)
			{
				targetMeta.SearchDefaultFields = new List<MDR.DisplayField>();
				foreach (var f in sourceMeta.SearchDefaultFields)
				{
					if (!deprecatedFields.Contains(f.FieldRef))
					{
						targetMeta.SearchDefaultFields.Add(
							new MDR.DisplayField
							{
								DisplayName = f.DisplayName,
								FieldRef = f.FieldRef
							});

					}
				}
			}
		}
		public static DDLResult MigrateBOMetadata(string sourceRef, string targetRef, ISessionContext context, IEnumerable<string> deprecatedFields = null, IEnumerable<string> deprecatedRels = null)
		{
			// Copies one object's metadata into another and saves it. Both references are resolved
			// first, and every missing one is reported before returning. The field and
			// relationship steps below run in order on the writable target, which is then saved
			// with validation skipped. After that, each contract table that owns a changed field
			// is updated and saved, and the first save with errors ends the method.
			var result = new DDLResult();
			var sourceMeta = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(sourceRef, context);
			if (sourceMeta == null)
			{
				result.AddError(string.Format("MigrateBOMetadata: source tableRef {0} does not exist", sourceRef));
			}

			var targetMeta = DataLayer.Meta.Writable.Get<MDR.TableMetaData>(targetRef, context);
			if (targetMeta == null)
			{
				result.AddError(string.Format("MigrateBOMetadata: target tableRef {0} does not exist", targetRef));
			}

			if (result.Errors.Any())
				return result;

			// Null deprecation lists become empty lists, so the helpers can call Contains without
			// checks.
			if (deprecatedFields == null)
				deprecatedFields = new List<string>();
			if (deprecatedRels == null)
				deprecatedRels = new List<string>();
			// Composite contracts are merged only from a composite sub-object into a composite
			// sub-object or base, without duplicates.
			if (sourceMeta.ObjectType == MDR.ObjectType.CompositeSubObject)
			{
				if (targetMeta.ObjectType == MDR.ObjectType.CompositeSubObject || targetMeta.ObjectType == MDR.ObjectType.Base)
				{
					foreach (var ctr in sourceMeta.CompositeContracts)
					{
						if (!targetMeta.CompositeContracts.Contains(ctr))
							targetMeta.CompositeContracts.Add(ctr);
					}
				}
			}

			var fields = MigrateBOFields(sourceMeta, targetMeta, deprecatedFields);

			var srcContractFields = MigrateBOFieldCustomizations(sourceMeta, targetMeta, deprecatedFields);

			// Display, state and type-selector references are taken over only when the target
			// actually has that field. The type selector is copied only between two group members.
			if (sourceMeta.DisplayFieldRef != null && targetMeta.Fields.ContainsKey(sourceMeta.DisplayFieldRef))
				targetMeta.DisplayFieldRef = sourceMeta.DisplayFieldRef;
			if (sourceMeta.StateFieldRef != null && targetMeta.Fields.ContainsKey(sourceMeta.StateFieldRef))
				targetMeta.StateFieldRef = sourceMeta.StateFieldRef;
			if (sourceMeta.ObjectType == MDR.ObjectType.GroupMember && targetMeta.ObjectType == MDR.ObjectType.GroupMember
				&& sourceMeta.TypeSelectorFieldRef != null && targetMeta.Fields.ContainsKey(sourceMeta.TypeSelectorFieldRef))
				targetMeta.TypeSelectorFieldRef = sourceMeta.TypeSelectorFieldRef;
            targetMeta.CommonlyUsed = sourceMeta.CommonlyUsed;
            targetMeta.IsInChangeControl = sourceMeta.IsInChangeControl;
            targetMeta.AuditObjectChanges = sourceMeta.AuditObjectChanges;

            MigrateBORelationships(sourceMeta, targetMeta, deprecatedFields, deprecatedRels);
            MigrateBORelationshipCustomizations(sourceMeta, targetMeta, deprecatedRels);
            MigrateBOIndexes(sourceMeta, targetMeta, deprecatedFields, false);
			// When a group member is migrated into a non-member, the base's relationships and
			// indexes are copied as well, with uniqueness disabled on those indexes.
			if (sourceMeta.IsGroupMember() && !targetMeta.IsGroupMember())
			{
				var srcBase = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(sourceMeta.GroupBaseTableRef(), context);
				MigrateBORelationships(srcBase, targetMeta, deprecatedFields, deprecatedRels);
				MigrateBOIndexes(srcBase, targetMeta, deprecatedFields, true);
			}

            MigrateBOSearchDetails(sourceMeta, targetMeta, deprecatedFields);

            var relatedObjsMap = new Dictionary<string, string>();
			var changedRelTablesMap = new Dictionary<string, string>();
			// The same timestamp is passed as both the last-modified and base-modified values of
			// each save.
			var lastMod = DateTime.UtcNow;
			result = SaveBusinessObject(context, targetMeta, relatedObjsMap, changedRelTablesMap, fields, lastMod, lastMod, true);
			if (result.Errors.Any())
				return result;
			foreach (var src in srcContractFields.Values.Distinct())
			{
				var ci = new { contractTableRef = src };
				var tgt = DataLayer.Meta.Writable.Get<MDR.TableMetaData>(ci.contractTableRef, context);
				// Each contract field's customized copy is found in the target by its source field
				// and table, renamed back to the source field name, stripped of its source
				// references and written into the contract table's definition.
				foreach (var kvp in srcContractFields.Where(p => p.Value == ci.contractTableRef))
				{
					// SingleOrDefault throws when more than one target field maps to the same
					// source field and table.
					var fm = targetMeta.Fields.Values.SingleOrDefault(f => f.SourceFieldName == kvp.Key
							&& f.SourceTableRef == ci.contractTableRef);
					if (fm == null)
						continue;
					fm.FieldName = kvp.Key;
					fm.SourceFieldName = null;
					fm.SourceTableRef = null;
					tgt.Fields[kvp.Key] = fm;
				}
				result = SaveBusinessObject(context, tgt, new Dictionary<string, string>(), new Dictionary<string, string>(), new List<string>(), lastMod, lastMod, true);
				if (result.Errors.Any())
					return result;
			}
			return result;
		}
		public static int GetIndexKeySize(string indexName, string tableRef, ISessionContext sessionContext)
		{
			// Both arguments are required. The key size itself comes from the table's
			// GetIndexKeySize.
			if (indexName == null) throw new ArgumentNullException("indexName");
			if (tableRef == null) throw new ArgumentNullException("tableRef");

			var tableDef = DataLayer.Meta.Readonly.Get<MDR.ReadOnly.ITableMetaData>(tableRef, sessionContext);
			return tableDef.GetIndexKeySize(indexName, sessionContext);
		}

		static internal DBMaintain.SyncIndexMethod GetMetadataPatchContextIndexMethod(string tableRef, ISessionContext sessionContext)
		{

			// When the database indexes already differ from the definition, the method chosen is
			// None so they stay as they are. Otherwise ToDefinition is used.
			return DBMaintainOperations.GetObjectIndexesDiscrepancies(
										  tableRef
										  , sessionContext)
			.Any()
								  ? DBMaintain.SyncIndexMethod.None
								  : DBMaintain.SyncIndexMethod.ToDefinition;
		}

		public static IEnumerable<object> GetObjectIndexesDiscrepancies(string tableRef, ISessionContext sessionContext, bool includeParent = false)
		{
			return DBMaintainOperations.GetObjectIndexesDiscrepancies(tableRef, sessionContext, includeParent);
		}

		internal static int GetMaxFieldsNumber(ISessionContext sessionContext)
		{
			// Reads the BusinessObject/MaxFieldsNumber setting and falls back to 256 when it is
			// missing, of a non-integer type, or a string that does not parse: "300" gives 300,
			// "abc" gives 256.
			const int defaultValue = 256;

			using (var conn = new DataLayer.Connection(sessionContext))
			{
				var maxFields = DataLayer.SystemSettingsController.Get(conn, "BusinessObject", "MaxFieldsNumber");
				if (maxFields == null)
				{
					return defaultValue;
				}

				switch (Type.GetTypeCode(maxFields.GetType()))
				{
					case TypeCode.SByte:
					case TypeCode.Int16:
					case TypeCode.Int32:
					case TypeCode.Int64:
					case TypeCode.Byte:
					case TypeCode.UInt16:
					case TypeCode.UInt32:
					case TypeCode.UInt64:
						// Convert.ToInt32 throws OverflowException for integer values beyond
						// Int32's range.
						return Convert.ToInt32(maxFields);
					case TypeCode.String:
						int result;
#pragma warning disable CA1305
						return Int32.TryParse((string)maxFields, out result) ? result : defaultValue;
#pragma warning restore CA1305
					default:
						return defaultValue;
				}
			}
		}


		/// <summary>
		/// Converts a regular business object into a group business object by retrieving business object's own metadata and
		/// adding a column that is supposed to be a group type column.
		/// </summary>
		/// <param name="tableRef">Reference to business object.</param>
		/// <param name="sessionContext">Session context for accessing database.</param>
		public static void ConvertToGroupObject(string tableRef, ISessionContext sessionContext)
		{
			
			using (var conn = new DataLayer.Connection(sessionContext))
			{
				// Turns a Base or Standard object into a group object: a unique type-selector
				// field is added to the metadata, the metadata is saved, and then the matching
				// column is added to the table. All steps share one connection, and any failure in
				// them is rethrown as a user-facing exception with the original as inner
				// exception.
				var table = DataLayer.Meta.Writable.Get<MDR.TableMetaData>(tableRef, sessionContext, conn);
				if (table == null)
				{
					throw new UserInterfaceException(S._E("Business object {0} does not exist.", new object[] { tableRef }));
				}

				// a plain object is loaded as Standard (MetaDataRepository computes the type): it may become a group
				if (table.ObjectType != MDR.ObjectType.Base && table.ObjectType != MDR.ObjectType.Standard)
				{
					throw new UserInterfaceException(
						S._E("Failed to convert business object {0} with object type {1} to Group business object.", new object[] { table.TableName, table.ObjectType }));
				}

				// The column name is the table name plus "Type", prefixed with underscores until
				// no field uses it: if "OrderType" exists, "_OrderType" is tried next.
				string columnName = table.TableName + "Type";
				while (table.Fields.ContainsKey(columnName))
				{
					columnName = "_" + columnName;
				}

				// The physical table must exist and must not already have the chosen column, or
				// the conversion is refused before anything is changed.
				if (!DataLayer.SchemaQuery.TableExists(conn, table.TableName)
					|| DataLayer.SchemaQuery.ColumnExists(conn, table.TableName, columnName))
				{
					throw new UserInterfaceException(S._E("Failed to convert business object {0} to Group business object.", new object[] { table.TableName }));
				}

				try
				{
					DBDataType typeSelectorColumnDataType = DBDataType.NVarChar;
					// The selector column is sized to the length of a newly generated id.
					var recIdLength = ODB.NewGuid(sessionContext.ApplicationID()).Length;

					table.Fields.Add(
						columnName,
						new MDR.FieldMetaData
						{
							FieldName = columnName,
							DisplayName = table.TableName + " Type",
							DataType = typeSelectorColumnDataType,
							Length = recIdLength,
							Unique = false,
							Stored = true,
							HideFromUI = false,
							Nullable = false,
							CommonlySearched = false,
							System = true
						});
					table.TypeSelectorFieldRef = columnName;
					table.ObjectType = MDR.ObjectType.Group;

					// The metadata update is saved before the column is added to the table.
					DataLayer.Meta.Writable.Update(table, sessionContext, conn);

					var addCommand = new DataLayer.AddColumn(
						table.TableName,
						new DataLayer.DBColumnText()
						{
							Name = columnName,
							DataType = typeSelectorColumnDataType,
							Length = recIdLength
						})
					{ Connection = conn };

					addCommand.Execute();
				}
				catch (Exception ex)
				{
					throw new UserInterfaceException(S._E("Failed to convert business object {0} to Group business object.", new object[] { table.TableName }), ex);
				}
			}
		}
	}
}
