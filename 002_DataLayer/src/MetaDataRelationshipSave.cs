/*
 * Derives a table's stored relationship records (Rel2) from its older relationship definitions,
 * its field links and its validated fields, and writes them as rows of Frs_def_relationships. The
 * insert and update paths either take Rel2 entries already on the table or regenerate them through
 * CollectRel2. CollectRel2 turns each source into a Rel2MetaData via ConvertRelationship,
 * ConvertLink or ConvertValidation. Within one collection, a shared Rel2NameValidator tracks names
 * already taken on the table, its group or subtype tables and the far-side tables, and adds
 * numeric suffixes where names clash. Related tables are looked up first in the metadata store and
 * then in the session's AdditionalData. Updates delete every row where the table is master or
 * child before inserting the new set, and the table's Rel2 dictionary is replaced last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Collections.Extensions;
using ValidationListDefinition = MetaDataDefinition.Revisions.R1.ValidationListDefinition;

namespace DataLayer
{
	public static class MetaDataRelationshipSave
	{
		#region InsertRel2, PatchInsertRel2
		/// <summary>
		/// Generates Rel2 entries from scratch and stores them, and only then assigns them to
		/// newTable.Rel2; if collection or insertion throws, Rel2 keeps its previous value.
		/// </summary>
		public static void InsertRel2(TableMetaData newTable, ISessionContext context, IConnection connection)
		{
			// initialize Rel2
			Dictionary<string, Rel2MetaData> newRel2 = new Dictionary<string, Rel2MetaData>();

			// fill-in Rel2's
			CollectRel2(newRel2, newTable, context, connection);

			// save Rel2's
			InsertRel2Internal(newTable.TableRef, newRel2, context, connection);

			// attach Rel2's
			newTable.Rel2 = newRel2;
		}

		/// <summary>
		/// A non-empty Rel2 supplied by the caller replaces all stored rows for the table as given,
		/// with no regeneration or name validation. A null or empty Rel2 falls back to InsertRel2,
		/// which also overwrites newTable.Rel2.
		/// </summary>
		public static void PatchInsertRel2(TableMetaData newTable, ISessionContext context, IConnection connection)
		{
			// attach Rel2's from JSON, if present
			if (newTable.Rel2 != null && newTable.Rel2.Count > 0)
			{
				// delete old
				DeleteRel2(newTable.TableRef, context, connection);
				InsertRel2Internal(newTable.TableRef, newTable.Rel2, context, connection);
				return;
			}
			else
			{
				InsertRel2(newTable, context, connection);
			}
		}
		#endregion

		#region UpdateRel2, PatchUpdateRel2
		/// <summary>
		/// Rebuilds a table's Rel2 set on update. Old entries come from the caller or, when oldRel2
		/// is null, from the stored relationships. Only some of them are carried over; the rest are
		/// regenerated from the table's current metadata, and then the stored rows are replaced.
		/// </summary>
		public static void UpdateRel2(TableMetaData tableMeta, ISessionContext context, IConnection connection,
			Dictionary<string, Rel2MetaData> oldRel2 = null)
		{
			if (oldRel2 == null)
			{
				oldRel2 = MetadataUtils.FetchTableRelationships(tableMeta, context, connection, false);
			}

			Dictionary<string, Rel2MetaData> newRel2 = new Dictionary<string, Rel2MetaData>();
			// only keep non-redundant old relationships

			foreach (string key in oldRel2.Keys)
			{
				Rel2MetaData oldRelationship = oldRel2[key];
				// Entries with no DesignerName are kept unconditionally, because every entry
				// CollectRel2 builds carries a DesignerName, so these could not be regenerated.
				if (oldRelationship.DesignerName == null)
				{
					newRel2.Add(key, oldRelationship);
					continue;
				}
				// Untagged entries are also kept where this table is master and the other side is
				// a different table. Everything else, including self-referencing entries, is
				// dropped and must be rebuilt by CollectRel2.
				if (oldRelationship.R148RelTag == null && oldRelationship.MasterHere &&
				    oldRelationship.TableRefThere != tableMeta.TableRef)
				{
					newRel2.Add(key, oldRelationship);
					continue;
				}
			}

			// The kept keys seed the name validator inside CollectRel2, so new HereNames are
			// suffixed away from them; a repeated key would otherwise make Dictionary.Add throw.
			CollectRel2(newRel2, tableMeta, context, connection);

			// Delete must run before insert. InsertRel2Internal skips rows whose names already
			// exist, so without the delete, old rows would stay and changed definitions with the
			// same names would not be written.
			DeleteRel2(tableMeta.TableRef, context, connection);
			InsertRel2Internal(tableMeta.TableRef, newRel2, context, connection);

			tableMeta.Rel2 = newRel2;
		}

		/// <summary>
		/// Same choice as PatchInsertRel2, but for updates. A supplied non-empty Rel2 replaces the
		/// stored rows as is; otherwise UpdateRel2 merges oldRel2 (fetched when null) with
		/// regenerated entries.
		/// </summary>
		public static void PatchUpdateRel2(TableMetaData newTable, ISessionContext context, IConnection connection,
			Dictionary<string, Rel2MetaData> oldRel2)
		{
			// attach Rel2's from JSON, if present
			if (newTable.Rel2 != null && newTable.Rel2.Count > 0)
			{
				DeleteRel2(newTable.TableRef, context, connection);
				InsertRel2Internal(newTable.TableRef, newTable.Rel2, context, connection);
				return;
			}
			else
			{
				UpdateRel2(newTable, context, connection, oldRel2);
			}
		}
		#endregion

		#region DeleteRel2
		/// <summary>
		/// Removes every stored row that touches the table on either side, so rows written while
		/// saving other tables that point here are removed as well.
		/// </summary>
		public static void DeleteRel2(string tableRef, ISessionContext context, IConnection connection)
		{
			using (Delete d = new Delete(@"Frs_def_relationships") { Connection = connection })
			{
				d.AddWhere(r =>
					r.tf["MasterTableRef"] == (DataValue) tableRef ||
					r.tf["ChildTableRef"] == (DataValue) tableRef);
				d.Execute();
			}
		}
		#endregion

		#region InsertRel2Internal
		/// <summary>
		/// Writes each Rel2 entry as one row seen from the child side. Only the values of rels are
		/// used, not its keys, and rows that already exist in either orientation are not written
		/// again.
		/// </summary>
		private static void InsertRel2Internal(string tableRef, Dictionary<string, Rel2MetaData> rels, ISessionContext context, IConnection connection)
		{
			foreach (Rel2MetaData rel2 in rels.Values)
			{
				string masterTableRef, childTableRef;
				Rel2MetaData childRel2;

				// A self-referencing entry exists once from each side; only the non-master copy is
				// stored, so the master copy is skipped.
				if (rel2.TableRefThere == tableRef && rel2.MasterHere) // skip master rel2 if present in child
				{
					continue;
				}

				masterTableRef = rel2.TableRefThere;
				childTableRef = tableRef;
				childRel2 = rel2;

				// When this table is master, the row must describe the child, so the entry is
				// mirrored via TableExtension.MirrorRel2 and the refs are swapped. Example: table
				// A saved with a master entry pointing to B gives master A and child B.
				if (rel2.MasterHere)
				{
					masterTableRef = tableRef;
					childTableRef = rel2.TableRefThere;
					childRel2 = TableExtension.MirrorRel2(tableRef, rel2);
				}

				// Skip already inserted rel2
				using (Query relQuery = new Query((ObjectTableMap) null) {Connection = connection})
				{
					relQuery.AddTable("Frs_def_relationships");
					relQuery.AddWhere(r =>
						(r.tf["MasterTableRef"] == (DataValue) masterTableRef
						 && r.tf["NameInMaster"] == (DataValue) childRel2.ThereName
						 && r.tf["ChildTableRef"] == (DataValue) childTableRef
						 && r.tf["NameInChild"] == (DataValue) childRel2.HereName)
						||
						(r.tf["MasterTableRef"] == (DataValue) childTableRef
						 && r.tf["NameInMaster"] == (DataValue) childRel2.HereName
						 && r.tf["ChildTableRef"] == (DataValue) masterTableRef
						 && r.tf["NameInChild"] == (DataValue) childRel2.ThereName));
					if (relQuery.Any())
					{
						continue;
					}
				}

				using (Insert insertRel = new Insert("Frs_def_relationships") {Connection = connection})
				{
					insertRel.SetValue("ChildTableRef", (object) childTableRef);
					insertRel.SetValue("NameInChild", (object) childRel2.HereName);
					// MasterTableRef is read from the child-side record's TableRefThere; in the
					// non-mirrored branch this equals masterTableRef.
					insertRel.SetValue("MasterTableRef", (object) childRel2.TableRefThere);
					insertRel.SetValue("NameInMaster", (object) childRel2.ThereName);
					insertRel.SetValue("DesignerName", (object) childRel2.DesignerName);

					// The whole record is stored as JSON in Definition, and Revision is computed
					// from that exact JSON text.
					string relationshipDefinition = JsonReadWrite.JsonObject.ObjectToJson(childRel2);
					insertRel.SetValue("Definition", (object) relationshipDefinition);
					insertRel.SetValue("Revision", (object) MetadataUtils.ComputeRevision(relationshipDefinition));
					try
					{
						insertRel.Execute();
					}
					catch (Exception e)
					{
						string msg = $"Exception while inserting rel2: Master = {childRel2.TableRefThere} {childRel2.ThereName}; " +
						             $"Child = {childTableRef} {childRel2.HereName}; tableRef = {tableRef}\n" +
						             $"{e.Message}";
						insertRel.Dispose();
						throw new Exception(msg);
					}

					insertRel.Dispose();
				}
			}
		}

		#endregion

		#region CollectRel2, CollectRel2Change
		/// <summary>
		/// Fills result from three sources in order: legacy relationships, field links and
		/// validated fields. An entry whose other table is found in neither the metadata store nor
		/// AdditionalData is skipped silently. Keys already in result reserve their names through
		/// the validator.
		/// </summary>
		private static void CollectRel2(
			Dictionary<string, Rel2MetaData> result,
			TableMetaData tableMeta, ISessionContext context, IConnection connection)
		{
			Dictionary<string, object> additionalData = null;
			// AdditionalData exists only on ISessionContextEx; otherwise it stays null, and every
			// AdditionalData lookup below returns null.
			if (context is ISessionContextEx)
			{
				additionalData = ((ISessionContextEx) context).AdditionalData();
			}

			// Generate new rel2 collection
			Rel2NameValidator nameValidator = new Rel2NameValidator(context, connection, tableMeta, result);

			foreach (string relKey in tableMeta.Relationships.Keys)
			{
				RelationshipMetaData old = tableMeta.Relationships[relKey];
				// The relationship key encodes the other table's ref, which
				// TableRefFromRelationshipKey extracts.
				string otherTableRef = relKey.TableRefFromRelationshipKey();
				ITableMetaData otherTable = FindTableForSave(tableMeta, otherTableRef, context, connection)
				                            ?? FindTableForSaveFromAdditionalData(additionalData, otherTableRef);

				if (otherTable == null)
				{
					continue;
				}

				// A relationship whose other table exists but whose DesignerName is null or empty
				// aborts the whole collection, since names are derived from DesignerName.
				if (string.IsNullOrEmpty(old.DesignerName))
				{
					throw new Exception(
						string.Format(
							"Empty DesignerName in {0} relationship {1}.",
							tableMeta.TableRef,
							relKey)
					);
				}

				Rel2MetaData newRel = ConvertRelationship(
					context, connection, nameValidator,
					old,
					tableMeta,
					otherTable
				);
				if (newRel != null)
				{
					// Entries are keyed by their validated HereName. The validator suffixes
					// HereNames already reserved on this table, so keys stay distinct for
					// Dictionary.Add.
					result.Add(newRel.HereName, newRel);
				}
			}

			foreach (var field in tableMeta.Fields)
			{
				ILinkMetaData link = field.Value.Link;
				// Only fields whose link names a target table contribute, and that target must
				// resolve in the same way as relationship targets.
				if (link == null || string.IsNullOrEmpty(link.LinkTableRef))
				{
					continue;
				}
				ITableMetaData linkedTable = FindTableForSave(tableMeta, link.LinkTableRef, context, connection)
				                             ?? FindTableForSaveFromAdditionalData(additionalData, link.LinkTableRef);
				if (linkedTable == null)
				{
					continue;
				}

				Rel2MetaData newRel = ConvertLink(
					context, connection, nameValidator,
					field.Key, link, tableMeta,
					linkedTable
				);
				if (newRel != null)
				{
					result.Add(newRel.HereName, newRel);
				}
			}

			foreach (var vf in tableMeta.ValidatedFields)
			{
				ValidatedFieldMetaData validatedField = vf.Value;

				// The validator ref is resolved first in the metadata store, then in the session's
				// ValidationListDefinitions; its TableRef names the table that supplies the pick
				// list.
				var v = Meta.Readonly.Get<IValidationListDefinition>(validatedField.ValidatorRef, context, connection)
				       ?? FindValidationListDefinitionFromAdditionalData(additionalData, validatedField.ValidatorRef);
				if (v == null)
				{
					continue;
				}

				string vfName = vf.Key;
				var otherTable = FindTableForSave(tableMeta, v.TableRef, context, connection)
				                 ?? FindTableForSaveFromAdditionalData(additionalData, v.TableRef);
				if (otherTable == null)
				{
					continue;
				}

				Rel2MetaData newRel = ConvertValidation(
					context, nameValidator,
					vfName, validatedField, tableMeta,
					otherTable, connection
				);
				if (newRel != null)
				{
					result.Add(newRel.HereName, newRel);
				}
			}
		}

		/// <summary>
		/// Same collection as the overload above, but into a fresh dictionary with no pre-reserved
		/// names; CollectRel2Change uses it to build the old set and the new set independently.
		/// </summary>
		private static Dictionary<string, Rel2MetaData> CollectRel2(
			TableMetaData tableMeta, ISessionContext context, IConnection connection)
		{
			Dictionary<string, object> additionalData = null;
			if (context is ISessionContextEx)
			{
				additionalData = ((ISessionContextEx) context).AdditionalData();
			}

			var rel2Dict = new Dictionary<string, Rel2MetaData>();

			// Generate new rel2 collection
			Rel2NameValidator nameValidator = new Rel2NameValidator(context, connection, tableMeta, rel2Dict);

			foreach (string relKey in tableMeta.Relationships.Keys)
			{
				RelationshipMetaData oldR = tableMeta.Relationships[relKey];
				string otherTableRef = relKey.TableRefFromRelationshipKey();
				ITableMetaData otherTable = FindTableForSave(tableMeta, otherTableRef, context, connection)
				                            ?? FindTableForSaveFromAdditionalData(additionalData, otherTableRef);

				if (otherTable == null)
				{
					continue;
				}

				if (string.IsNullOrEmpty(oldR.DesignerName))
				{
					throw new Exception(
						string.Format(
							"Empty DesignerName in {0} relationship {1}.",
							tableMeta.TableRef,
							relKey)
					);
				}

				Rel2MetaData newR = ConvertRelationship(
					context, connection, nameValidator,
					oldR,
					tableMeta,
					otherTable
				);
				if (newR != null)
				{
					rel2Dict.Add(newR.HereName, newR);
				}
			}

			foreach (var field in tableMeta.Fields)
			{
				ILinkMetaData link = field.Value.Link;
				if (link == null || string.IsNullOrEmpty(link.LinkTableRef))
				{
					continue;
				}
				ITableMetaData linkedTable = FindTableForSave(tableMeta, link.LinkTableRef, context, connection)
				                             ?? FindTableForSaveFromAdditionalData(additionalData, link.LinkTableRef);
				if (linkedTable == null)
				{
					continue;
				}

				Rel2MetaData newRel = ConvertLink(
					context, connection, nameValidator,
					field.Key, link, tableMeta,
					linkedTable
				);
				if (newRel != null)
				{
					rel2Dict.Add(newRel.HereName, newRel);
				}
			}

			foreach (var vf in tableMeta.ValidatedFields)
			{
				ValidatedFieldMetaData validatedField = vf.Value;

				var v = Meta.Readonly.Get<IValidationListDefinition>(validatedField.ValidatorRef, context, connection)
				       ?? FindValidationListDefinitionFromAdditionalData(additionalData, validatedField.ValidatorRef);
				if (v == null)
				{
					continue;
				}

				string vfName = vf.Key;
				var otherTable = FindTableForSave(tableMeta, v.TableRef, context, connection)
				                 ?? FindTableForSaveFromAdditionalData(additionalData, v.TableRef);
				if (otherTable == null)
				{
					continue;
				}

				Rel2MetaData newRel = ConvertValidation(
					context, nameValidator,
					vfName, validatedField, tableMeta,
					otherTable, connection
				);
				if (newRel != null)
				{
					rel2Dict.Add(newRel.HereName, newRel);
				}
			}

			return rel2Dict;
		}

		/// <summary>
		/// Compares, by key, the Rel2 sets generated from the old and new metadata. Keys only in
		/// old stay in toDel, keys only in new go to toAdd with their JSON, and keys in both with
		/// different JSON go to toUpd; unchanged keys end up in none. A null oldTableMeta makes
		/// every entry new.
		/// </summary>
		private static void CollectRel2Change(
			TableMetaData oldTableMeta, TableMetaData newTableMeta,
			ISessionContext context, IConnection connection,
			Dictionary<string, Rel2MetaData> toDel,
			Dictionary<string, Tuple<Rel2MetaData, string>> toAdd,
			Dictionary<string, Tuple<Rel2MetaData, string>> toUpd)
		{
			Dictionary<string, Rel2MetaData> oldRel = new Dictionary<string, Rel2MetaData>();
			if (oldTableMeta != null)
			{
				oldRel = CollectRel2(oldTableMeta, context, connection);
			}

			Dictionary<string, Rel2MetaData> newRel = CollectRel2(newTableMeta, context, connection);

			// Generate list of rel2 to delete

			toDel.AddRange(oldRel);

			// Generate list of rel2 to update and add

			foreach (var key in newRel.Keys)
			{
				Rel2MetaData n = newRel[key];
				// Definitions are compared as serialized JSON strings, so any difference in the
				// serialized output counts as an update.
				string nDef = JsonReadWrite.JsonObject.ObjectToJson(n);
				if (oldRel.ContainsKey(key))
				{ // Known rel2
					if (JsonReadWrite.JsonObject.ObjectToJson(oldRel[key]) != nDef)
					{
						// Definition is updated
						toUpd.Add(key, new Tuple<Rel2MetaData, string>(n, nDef));
						toDel.Remove(key);
					}
					else
					{
						// No change
						toDel.Remove(key);
						continue;
					}
				}
				else
				{
					// New rel2
					toAdd.Add(key, new Tuple<Rel2MetaData, string>(n, nDef));
				}
			}
		}
		#endregion

		#region FindTableForSave, FindTableForSaveFromAdditionalData
		/// <summary>
		/// Looks tableRef up in the BusinessObjects entry, which must hold a Dictionary&lt;string,
		/// TableMetaData&gt;; a value of another type makes the cast throw InvalidCastException.
		/// Returns null when data is null, the entry is missing or the ref is absent.
		/// </summary>
		public static ITableMetaData FindTableForSaveFromAdditionalData(Dictionary<string, object> data, string tableRef)
		{
			if (data == null)
			{
				return null;
			}
			object table;
			if (!data.TryGetValue(@"BusinessObjects", out table))
			{
				return null;
			}

			TableMetaData tm;
			if (((Dictionary<string, TableMetaData>)table).TryGetValue(tableRef, out tm))
			{
				return tm;
			}

			return null;
		}

		/// <summary>
		/// Takes AdditionalData from the context; a null context, or one that is not
		/// ISessionContextEx, yields null.
		/// </summary>
		private static ITableMetaData FindTableForSaveFromAdditionalData(ISessionContext context, string tableRef)
		{
			Dictionary<string, object> additionalData = null;
			if (context != null && context is ISessionContextEx)
			{
				additionalData = ((ISessionContextEx)context).AdditionalData();
			}

			return FindTableForSaveFromAdditionalData(additionalData, tableRef);
		}

		/// <summary>
		/// Same pattern for validation lists: the ValidationListDefinitions entry is cast to
		/// Dictionary&lt;string, ValidationListDefinition&gt;, and null is returned on any miss.
		/// </summary>
		private static IValidationListDefinition FindValidationListDefinitionFromAdditionalData(Dictionary<string, object> data, string validatorRef)
		{
			if (data == null)
			{
				return null;
			}
			object validations;
			if (!data.TryGetValue(@"ValidationListDefinitions", out validations))
			{
				return null;
			}

			ValidationListDefinition v;
			if (((Dictionary<string, ValidationListDefinition>)validations).TryGetValue(validatorRef, out v))
			{
				return v;
			}

			return null;
		}
		#endregion

		#region ConvertValidation
		/// <summary>
		/// Builds a pick-list Rel2 with this table as child, the validation list's table as the
		/// other side and the validated id field as foreign key. Returns null for a group member
		/// whose group table has a field of the same name, because the group's own entry covers it.
		/// </summary>
		private static Rel2MetaData ConvertValidation(
			ISessionContext context,
			Rel2NameValidator nameValidator,
			string validatedFieldName,
			IValidatedFieldMetaData validatedField,
			ITableMetaData newTable,
			ITableMetaData validationTable,
			IConnection connection)
		{
			if (newTable.IsGroupMember())
			{
				var groupTable = FindTableForSave(newTable, newTable.GetGroupTableRef(), context, connection);
				if (groupTable == null)
				{
					groupTable = FindTableForSaveFromAdditionalData(context, newTable.GetGroupTableRef());
				}
				if (groupTable != null && groupTable.Fields.ContainsKey(validatedFieldName))
				{
					return null; // pick list in group will cover this particular rel2
				}
			}

			// '#' is stripped from refs so they can be used inside names; for example, subtype ref
			// A#B becomes AB.
			string tableRef = newTable.TableRef.Replace(@"#", "");
			string validationTableRef = validationTable.TableRef.Replace(@"#", "");

			Rel2MetaData r = new Rel2MetaData();
			r.MasterHere = false;
			r.TableRefThere = validationTable.TableRef;
			r.DesignerName = @"PickListFor" + tableRef + validationTableRef;
			r.System = false;
			r.R148RelTag = null;
			r.Binding = RelationshipBinding.TightBinding;
			r.HereCardinality = RelationshipCardinality.OneToMany;
			r.ThereCardinality = RelationshipCardinality.OneToOne;
			r.HereRequired = false;
			r.ThereRequired = false;
			r.JoinCondition = new Rel2JoinCondition() {ForeignKeyField = validatedField.ValidatedIdFieldRef};
			// The field name becomes part of both names only when it differs from the validation
			// table ref. Example: field Status validated by table Status gives PickListFromStatus;
			// field Priority validated by Urgency gives PriorityPickListFromUrgency and
			// PickListFor<table>Priority.
			string otherNamePrefix = @"";
			if (validatedFieldName != validationTableRef)
			{
				otherNamePrefix = validatedFieldName;
			}
			r.HereName = otherNamePrefix + @"PickListFrom" + validationTableRef;
			r.ThereName = @"PickListFor" + tableRef + otherNamePrefix;

			// Validation may append _0, _1 and so on to either name before the fields are changed.
			nameValidator.ValidateRel2Names(r);

			// mark validated field idfield as internal
			TableMetaData tm = (TableMetaData) newTable;
			FieldMetaData fm;
			IFieldMetaData vf;
			bool updatedField = false;
			// The validated field and its id field are marked internal on the table being saved
			// itself; newTable must be a TableMetaData for this cast.
			if (tm.Fields.TryGetValue(validatedFieldName, out fm))
			{
				fm.IsInternal = true;
				updatedField = true;
			}

			if (!string.IsNullOrEmpty(validatedField.ValidatedIdFieldRef) &&
			    newTable.Fields.TryGetValue(validatedField.ValidatedIdFieldRef, out vf))
			{
				fm = (FieldMetaData) vf;
				fm.IsInternal = true;
				updatedField = true;
			}


			return r;
		}
		#endregion

		#region ConvertLink
		/// <summary>
		/// Builds a link Rel2 with the table holding the link field as child and the linked table
		/// as the other side, carrying the id, link and category fields in the join condition.
		/// Returns null for a group member when the group table has the same link field.
		/// </summary>
		private static Rel2MetaData ConvertLink(
			ISessionContext context,
			IConnection connection,
			Rel2NameValidator nameValidator,
			string linkFieldName,
			ILinkMetaData link,
			ITableMetaData newTable,
			ITableMetaData linkedTable)
		{
			if (newTable.IsGroupMember())
			{
				var groupTable = FindTableForSave(newTable, newTable.GetGroupTableRef(), context, connection);
				if (groupTable == null)
				{
					groupTable = FindTableForSaveFromAdditionalData(context, newTable.GetGroupTableRef());
				}
				if (groupTable != null && groupTable.Fields.ContainsKey(linkFieldName))
				{
					return null; // Link in group will cover this particular link rel2
				}
			}

			string tableRef = newTable.TableRef.Replace(@"#", "");
			string linkedTableRef = linkedTable.TableRef.Replace(@"#", "");

			Rel2MetaData r = new Rel2MetaData();
			r.MasterHere = false;
			r.TableRefThere = linkedTable.TableRef;
			r.DesignerName = tableRef + @"LinkedTo" + linkedTableRef;
			r.System = false;
			r.R148RelTag = null;
			r.Binding = RelationshipBinding.TightBinding;
			r.HereCardinality = RelationshipCardinality.OneToMany;
			r.ThereCardinality = RelationshipCardinality.OneToOne;
			r.HereRequired = false;
			r.ThereRequired = false;
			r.JoinCondition = new Rel2JoinCondition()
			{
				ForeignKeyField = link.LinkIdFieldRef,
				R148LinkField = linkFieldName,
				R148CategoryField = link.LinkCategoryFieldRef
			};
			// The prefix is empty when the field is named <linked>Link; otherwise it is the field
			// name without a trailing Link. Example: field ParentLink to Incident gives
			// ParentLinkToIncident and LinkedFrom<table>Parent, while field IncidentLink gives
			// LinkToIncident and LinkedFrom<table>.
			string otherNamePrefix = @"";
			if (linkFieldName != linkedTableRef + "Link")
			{
				otherNamePrefix = linkFieldName;
				if (otherNamePrefix.EndsWith(@"Link"))
				{
					otherNamePrefix = otherNamePrefix.Remove(otherNamePrefix.Length - @"Link".Length);
				}
			}
			r.HereName = otherNamePrefix + @"LinkTo" + linkedTableRef;
			r.ThereName = @"LinkedFrom" + tableRef + otherNamePrefix;

			nameValidator.ValidateRel2Names(r);

			// mark link fields and link category field as internal
			TableMetaData tm = (TableMetaData)newTable;
			IFieldMetaData vf;
			FieldMetaData fm;
			bool updatedField = false;
			// The link field, its id field and its category field are each marked internal when
			// they are present on the table.
			if (newTable.Fields.TryGetValue(linkFieldName, out vf))
			{
				fm = (FieldMetaData)vf;
				fm.IsInternal = true;
				updatedField = true;
			}

			if (!string.IsNullOrEmpty(link.LinkIdFieldRef) &&
				tm.Fields.TryGetValue(link.LinkIdFieldRef, out fm))
			{
				fm.IsInternal = true;
				updatedField = true;
			}

			if (!string.IsNullOrEmpty(link.LinkCategoryFieldRef) &&
				tm.Fields.TryGetValue(link.LinkCategoryFieldRef, out fm))
			{
				fm.IsInternal = true;
				updatedField = true;
			}

			return r;
		}
		#endregion

		#region ConvertRelationship
		/// <summary>
		/// Converts one legacy relationship into a Rel2 seen from newTable. It copies tag, binding,
		/// cardinalities and required flags, and turns the foreign key into either a join condition
		/// or a link table.
		/// </summary>
		private static Rel2MetaData ConvertRelationship(
			ISessionContext context,
			IConnection connection,
			Rel2NameValidator nameValidator,
			RelationshipMetaData oldRel,
			ITableMetaData newTable,
			ITableMetaData relatedTable)
		{
			Rel2MetaData newRel = new Rel2MetaData();

			// Calculate direction
			if (oldRel.ForeignKey != null && oldRel.ForeignKey.PKField == @"RecId")
			{
				newRel.MasterHere = true;
			}
			else if (oldRel.ForeignKey != null && oldRel.ForeignKey.PKField == @"(other)RecId")
			{
				newRel.MasterHere = false;
			}
			else
			{
				newRel.MasterHere = oldRel.Direction == RelationshipDirection.MasterToDetail;
			}

			newRel.TableRefThere = relatedTable.TableRef;

			newRel.DesignerName = oldRel.DesignerName;
			newRel.R148RelTag = oldRel.Tag;
			newRel.Binding = oldRel.Binding;
			newRel.HereCardinality = oldRel.HereCardinality;
			newRel.ThereCardinality = oldRel.ThereCardinality;
			newRel.HereRequired = oldRel.HereRequired;
			newRel.ThereRequired = oldRel.ThereRequired;

			if (oldRel.Implementation == RelationshipImplementation.JoinCondition)
			{
				Rel2JoinCondition joinCondition = new Rel2JoinCondition();

				if (oldRel.ForeignKey != null &&
				    !string.IsNullOrEmpty(oldRel.ForeignKey.FKField))
				{
					// The FK field lives on the child. If this table is master, the FK must carry
					// the (other) prefix, which is stripped, so (other)ParentId becomes ParentId.
					// If this table is child, the PK must be (other) plus the related table's key,
					// and the FK is used unprefixed. A mismatch leaves ForeignKeyField null.
					if (newRel.MasterHere)
					{
						if (oldRel.ForeignKey.PKField == newTable.PrimaryKeyFieldRef)
						{
							if (oldRel.ForeignKey.FKField.StartsWith(@"(other)"))
							{
								joinCondition.ForeignKeyField = oldRel.ForeignKey.FKField.Substring(@"(other)".Length);
							}

							if (!string.IsNullOrEmpty(oldRel.ForeignKey.FKCategoryField) &&
							    oldRel.ForeignKey.FKCategoryField.StartsWith(@"(other)"))
							{
								joinCondition.R148CategoryField =
									oldRel.ForeignKey.FKCategoryField.Substring(@"(other)".Length);
							}
						}
					}
					else
					{
						if (oldRel.ForeignKey.PKField == @"(other)" + relatedTable.PrimaryKeyFieldRef)
						{
							if (!oldRel.ForeignKey.FKField.StartsWith(@"(other)"))
							{
								joinCondition.ForeignKeyField = oldRel.ForeignKey.FKField;
							}

							if (!string.IsNullOrEmpty(oldRel.ForeignKey.FKCategoryField) &&
							    !oldRel.ForeignKey.FKCategoryField.StartsWith(@"(other)"))
							{
								joinCondition.R148CategoryField = oldRel.ForeignKey.FKCategoryField;
							}
						}
					}
				}

				joinCondition.Condition = oldRel.Condition != null ? (ExpressionMetaData) oldRel.Condition.Clone() : null;

				// When the FK could not become a plain field but both FK and PK are named, the
				// equality is written as a condition. With two FieldRefs already present, the new
				// node compares index 2 with index 3, the FK and PK refs are appended as entries 2
				// and 3, and the node is ANDed before the old tree.
				if (joinCondition.ForeignKeyField == null && oldRel.ForeignKey != null &&
				    !string.IsNullOrEmpty(oldRel.ForeignKey.FKField) &&
				    !string.IsNullOrEmpty(oldRel.ForeignKey.PKField))
				{
					if (joinCondition.Condition == null)
					{
						joinCondition.Condition = new ExpressionMetaData()
						{
							Tree = MakeFKCondition(0),
							FieldRefs = new List<string>()
						};
					}
					else
					{
						joinCondition.Condition = new ExpressionMetaData()
						{
							Tree = new ExpressionMetaData.BinaryNode()
							{
								Kind = ExpressionMetaData.NodeKind.Binary,
								Op = ExpressionMetaData.BinaryOp.And,
								Left = MakeFKCondition(oldRel.Condition.FieldRefs.Count),
								Right = oldRel.Condition.Tree
							},
							FieldRefs = new List<string>(oldRel.Condition.FieldRefs)
						};
					}
					// FK and PK must be appended in this order to match MakeFKCondition, whose
					// left index is n and right index is n+1.
					joinCondition.Condition.FieldRefs.Add(oldRel.ForeignKey.FKField);
					joinCondition.Condition.FieldRefs.Add(oldRel.ForeignKey.PKField);
				}

				newRel.JoinCondition = joinCondition;
			}
			else
			{
				// Relationships not implemented by a join condition keep their link table name,
				// and the legacy condition moves to WhereCondition as is.
				newRel.LinkTable = new Rel2LinkTable()
				{
					LinkTableName = oldRel.LinkTableName
				};

				newRel.WhereCondition = oldRel.Condition;
			}

			newRel.UpdateFields = oldRel.UpdateFields;

			newRel.IncludeObjectsFromFields = oldRel.IncludeObjectsFromFields;

			// Assign relationship names
			AssignRelationshipName(context, connection, oldRel, newRel, newTable, relatedTable);
			nameValidator.ValidateRel2Names(newRel);

			return newRel;
		}

		/// <summary>
		/// Derives HereName and ThereName by trying rules in order and stopping at the first match:
		/// audit, GuestHostRelationship, SpecialCaseNames, association phrases in the designer
		/// name, and finally the designer name itself. A table that is a group base gets a Group
		/// prefix on its own side.
		/// </summary>
		private static void AssignRelationshipName(
			ISessionContext context,
			IConnection connection,
			RelationshipMetaData oldRel,
			Rel2MetaData rel,
			ITableMetaData table,
			ITableMetaData relatedTable)
		{
			string oldName = oldRel.DesignerName;
			string tableRef = table.TableRef.Replace(@"#", "");
			string relatedTableRef = relatedTable.TableRef.Replace(@"#", "");
			string hereGroup = table.IsGroupBase() ? @"Group" : @"";
			string thereGroup = relatedTable.IsGroupBase() ? @"Group" : @"";

			// Example: between Incident and AuditIncident, Incident's side gets HereName Audit and
			// ThereName AuditIncident, while AuditIncident's side gets HereName AuditIncident and
			// ThereName Audit, so saves from both sides agree.
			if (oldName.StartsWith(@"Audit"))
			{
				if (tableRef.StartsWith(@"Audit"))
				{
					rel.HereName = hereGroup + @"Audit" + relatedTableRef;
					rel.ThereName = thereGroup + @"Audit";
				}
				else
				{
					rel.HereName = hereGroup + @"Audit";
					rel.ThereName = thereGroup + @"Audit" + tableRef;
				}
				return;
			}

			// For the GuestHostRelationship table, a designer name starting with Guest or Host
			// picks fixed names; any other designer name falls through to the later rules.
			if (tableRef == @"GuestHostRelationship")
			{
				if (oldRel.DesignerName.StartsWith("Guest"))
				{
					rel.ThereName = @"AssocGuestRelationship";
					rel.HereName = @"GuestAssoc" + relatedTableRef;
					return;
				}
				if (oldRel.DesignerName.StartsWith("Host"))
				{
					rel.ThereName = @"AssocHostRelationship";
					rel.HereName = @"HostAssoc" + relatedTableRef;
					return;
				}
			}

			if (relatedTableRef == @"GuestHostRelationship")
			{
				if (oldRel.DesignerName.StartsWith("Guest"))
				{
					rel.HereName = @"AssocGuestRelationship";
					rel.ThereName = @"GuestAssoc" + tableRef;
					return;
				}
				if (oldRel.DesignerName.StartsWith("Host"))
				{
					rel.HereName = @"AssocHostRelationship";
					rel.ThereName = @"HostAssoc" + tableRef;
					return;
				}
			}

			// Special cases names
			foreach (SpecialCaseName specialCaseName in SpecialCaseNames)
			{
				if (oldName == specialCaseName.DesignerName &&
				    tableRef == specialCaseName.Table &&
				    relatedTableRef == specialCaseName.RelatedTable &&
				    (specialCaseName.Tag == null || specialCaseName.Tag == oldRel.Tag))
				{
					rel.HereName = specialCaseName.NameInTable;
					rel.ThereName = specialCaseName.NameInRelatedTable;
					return;
				}
				if (oldName == specialCaseName.DesignerName &&
				    tableRef == specialCaseName.RelatedTable &&
				    relatedTableRef == specialCaseName.Table &&
				    (specialCaseName.Tag == null || specialCaseName.Tag == oldRel.Tag))
				{
					rel.HereName = specialCaseName.NameInRelatedTable;
					rel.ThereName = specialCaseName.NameInTable;
					return;
				}
			}

			// Disentangle relationship tag

			string[] assoc = {
				@"AssociatedBy", @"Associated", @"Associates", @"Assoc", @"Contains"
			};
			string assocPhrase = null;
			foreach (string phrase in assoc)
			{
				if (oldName.Contains(phrase))
				{
					assocPhrase = phrase;
					break;
				}
			}

			if (assocPhrase != null)
			{
				string tag = oldRel.Tag;
				// When the tag equals the designer name, the first occurrence of each table ref
				// and of the first matching phrase is cut out. Example: IncidentAssociatedProblem
				// between Incident and Problem leaves an empty tag, giving AssociatedProblem and
				// AssociatedIncident. A different tag is used as is, and a null tag adds nothing.
				if (tag == oldRel.DesignerName)
				{
					// Remove all table refs from tag
					int i;

					// Removing master table ref
					i = tag.IndexOf(tableRef);
					if (i != -1)
					{
						tag = tag.Remove(i, tableRef.Length);
					}

					// Removing detail table ref
					i = tag.IndexOf(relatedTableRef);
					if (i != -1)
					{
						tag = tag.Remove(i, relatedTableRef.Length);
					}

					// Removing association verb
					foreach (string phrase in assoc)
					{
						i = tag.IndexOf(phrase);
						if (i != -1)
						{
							tag = tag.Remove(i, phrase.Length);
							break;
						}
					}

					// Can't leave tag start with number
					int tagStartNumeric;
					// Only the first character is tested; for example, a leftover tag 2Parent
					// becomes Rel2Parent.
					if (tag.Length > 0 && Int32.TryParse(tag.Substring(0, 1), out tagStartNumeric))
					{
						tag = @"Rel" + tag;
					}
				}
				// Contain phrases get directional names: the master side Contains the other table,
				// and the child side is ContainedIn it.
				if (assocPhrase.StartsWith(@"Contain"))
				{
					if (rel.MasterHere)
					{
						rel.HereName = hereGroup + tag + @"Contains" + relatedTableRef;
						rel.ThereName = thereGroup + tag + @"ContainedIn" + tableRef;
					}
					else
					{
						rel.HereName = hereGroup + tag + @"ContainedIn" + relatedTableRef;
						rel.ThereName = thereGroup + tag + @"Contains" + tableRef;
					}
				}
				else
				{
					rel.HereName = hereGroup + tag + assocPhrase + relatedTableRef;
					rel.ThereName = thereGroup + tag + assocPhrase + tableRef;
					// For a relationship from a table to itself, both names would be equal, so the
					// non-master side gets Reverse appended.
					if (table.TableRef == relatedTable.TableRef)
					{
						// Recursive
						if (rel.MasterHere)
						{
							rel.ThereName = rel.ThereName + @"Reverse";
						}
						else
						{
							rel.HereName = rel.HereName + @"Reverse";
						}
					}
				}
				return;
			}

			// Fallback: both sides use the designer name, with the same Reverse rule for a table
			// related to itself.
			rel.HereName = hereGroup + oldName;
			rel.ThereName = thereGroup + oldName;
			if (table.TableRef == relatedTable.TableRef)
			{
				// Recursive
				if (rel.MasterHere)
				{
					rel.ThereName = rel.ThereName + @"Reverse";
				}
				else
				{
					rel.HereName = rel.HereName + @"Reverse";
				}
			}


			return;
		}
		#endregion

		#region MakeFKCondition
		/// <summary>
		/// Builds the equality node field[n] == field[n+1], where n is the index of the FK ref in
		/// FieldRefs and the PK ref must come right after it.
		/// </summary>
		private static ExpressionMetaData.ExpressionNode MakeFKCondition(int n)
		{
			// Left is FK field, right is parent PK field
			return new ExpressionMetaData.BinaryNode()
			{
				Kind = ExpressionMetaData.NodeKind.Binary,
				Op = ExpressionMetaData.BinaryOp.Equal,
				Left = new ExpressionMetaData.FieldNode() {Kind = ExpressionMetaData.NodeKind.Field, FieldIndex = n},
				Right = new ExpressionMetaData.FieldNode() {Kind = ExpressionMetaData.NodeKind.Field, FieldIndex = n + 1}
			};
		}
		#endregion

		#region FindTableForSave, FindTableSubtypesForSave
		/// <summary>
		/// Returns the in-memory table when tableRef names the table being saved, so its unsaved
		/// changes are used; otherwise it reads from the metadata store, and callers treat null as
		/// not found.
		/// </summary>
		public static ITableMetaData FindTableForSave(ITableMetaData tableBeingSaved, string tableRef,
			ISessionContext context, IConnection connection)
		{
			if (tableRef == tableBeingSaved.TableRef)
			{
				return tableBeingSaved;
			}
			return Meta.Readonly.Get<ITableMetaData>(tableRef, context, connection);
		}

		/// <summary>
		/// Finds tables whose ref is baseType# followed by at least one character, so base A
		/// matches A#B but not A# or AB. The table being saved is used in place of its stored copy.
		/// </summary>
		public static List<ITableMetaData> FindTableSubtypesForSave(ITableMetaData tableBeingSaved, string baseType,
			ISessionContext context, IConnection connection)
		{
			string baseTableRef = baseType + @"#";
			// try to use all brief tables
			var otherTableRefs = Meta.Readonly.GetAllBrief<ITableMetaDataBrief>(context, connection)
				.Where(t => t.TableRef.StartsWith(baseTableRef) && t.TableRef.Length > baseTableRef.Length)
				.Select(t => t.TableRef);

			List<ITableMetaData> result = new List<ITableMetaData>();
			foreach (var otherTableRef in otherTableRefs)
			{
				if (otherTableRef == tableBeingSaved.TableRef)
				{
					result.Add(tableBeingSaved);
					continue;
				}
				var otherTable = Meta.Readonly.Get<ITableMetaData>(otherTableRef, context, connection);
				result.Add(otherTable);
			}
			return result;
		}
		#endregion

		#region SpecialCaseNames
		/// <summary>
		/// One override row for AssignRelationshipName. Table and RelatedTable are '#'-stripped
		/// refs; NameInTable is the name on Table's side and NameInRelatedTable the name on the
		/// other side.
		/// </summary>
		public class SpecialCaseName
		{
			public string DesignerName;
			public string Tag;
			public string Table;
			public string RelatedTable;
			public string NameInTable;
			public string NameInRelatedTable;
		}


		/// <summary>
		/// Checked in array order, and the first match wins.
		/// </summary>
		public static SpecialCaseName[] SpecialCaseNames = new SpecialCaseName[]
		{
			new SpecialCaseName()
			{
				DesignerName = "GatewayAssocManagedComputer",
				Tag = null,
				Table = "Gateway",
				RelatedTable = "InventoryItemComputer",
				NameInTable = "AssocManagedComputer",
				NameInRelatedTable = "ManagedAssocGateway"
			},
			new SpecialCaseName()
			{
				DesignerName = "SoftwareCatalogItemAssocSWCatalogItemQualifyingSoftware",
				Tag = "",
				Table = "SoftwareCatalogItem",
				RelatedTable = "SWCatalogItemQualifyingSoftware",
				NameInTable = "AssocSWCatalogItemQualifyingSoftware2",
				NameInRelatedTable = "AssocSoftwareCatalogItem2"
			},
			new SpecialCaseName()
			{
				DesignerName = "ServiceReqAssociatedFRS_Approval",
				Tag = "ServiceReqAssociatedFRS_Approval",
				Table = "ServiceReq",
				RelatedTable = "FRS_Approval",
				NameInTable = "AssociatedFRS_Approval2",
				NameInRelatedTable = "AssociatedServiceReq2"
			}
		};
		#endregion

		#region Rel2NameValidator
		/// <summary>
		/// Tracks the field names and Rel2 names already used per table: the table being saved, its
		/// group or subtype tables and every far-side table met so far. It renames Rel2 names that
		/// clash, and one instance serves a whole CollectRel2 call, so names chosen earlier block
		/// later ones.
		/// </summary>
		private class Rel2NameValidator
		{
			/// <summary>
			/// Per-table name sets plus group links: a member records its group, and a group
			/// records its members.
			/// </summary>
			private class Table
			{
				public string TableRef;
				public HashSet<string> FieldNames = new HashSet<string>();
				public HashSet<string> Rel2Names = new HashSet<string>();
				public string GroupTableRef;
				public HashSet<string> MemberTableRefs;
			}

			private ISessionContext m_sessionContext;
			private IConnection m_connection;

			private ITableMetaData m_newTable;

			private Dictionary<string, Table> m_tables;

			/// <summary>
			/// Seeds the table being saved with its field names and the keys of initialRels, then
			/// registers its group table or its subtypes.
			/// </summary>
			public Rel2NameValidator(ISessionContext sessionContext,
				IConnection connection,
				ITableMetaData newTable,
				Dictionary<string, Rel2MetaData> initialRels)
			{
				m_sessionContext = sessionContext;
				m_connection = connection;

				m_newTable = newTable;
				m_tables = new Dictionary<string, Table>();

				// Init with new table, existing rel2
				Table t = new Table()
				{
					TableRef = m_newTable.TableRef
				};
				t.FieldNames.UnionWith(m_newTable.Fields.Keys);
				t.Rel2Names.UnionWith(initialRels.Keys);
				m_tables.Add(m_newTable.TableRef, t);

				AddGroupOrMemberTables(m_newTable);
			}

			/// <summary>
			/// HereName is checked against the saving table and its group relatives, and ThereName
			/// against the far table, which is loaded on first use with its own relatives. Both
			/// final names are then reserved, and rel2 is changed in place.
			/// </summary>
			public void ValidateRel2Names(Rel2MetaData rel2)
			{
				rel2.HereName = ValidateRel2Name(rel2.HereName, m_tables[m_newTable.TableRef]);

				Table rel2Other;
				if (!m_tables.TryGetValue(rel2.TableRefThere, out rel2Other))
				{
					ITableMetaData other = MetaDataRelationshipSave.FindTableForSave(m_newTable, rel2.TableRefThere, m_sessionContext, m_connection);
					if (other == null)
					{
						other = MetaDataRelationshipSave.FindTableForSaveFromAdditionalData(m_sessionContext, rel2.TableRefThere);
					}
					AddTable(other);
					rel2Other = m_tables[rel2.TableRefThere];
				}
				rel2.ThereName = ValidateRel2Name(rel2.ThereName, m_tables[rel2.TableRefThere]);

				rel2Other.Rel2Names.Add(rel2.ThereName);
				m_tables[m_newTable.TableRef].Rel2Names.Add(rel2.HereName);
			}

			/// <summary>
			/// A name must be free in the table, its group table and each member table. Each check
			/// starts from the previous result, so suffixes can stack: X_0 clashing again in the
			/// group becomes X_0_0.
			/// </summary>
			private string ValidateRel2Name(string relName, Table t)
			{
				relName = ValidateRel2NameInTable(relName, t);
				if (!string.IsNullOrEmpty(t.GroupTableRef))
				{
					relName = ValidateRel2NameInTable(relName, m_tables[t.GroupTableRef]);
				}
				if (t.MemberTableRefs != null)
				{
					foreach (var member in t.MemberTableRefs)
					{
						relName = ValidateRel2NameInTable(relName, m_tables[member]);
					}
				}
				return relName;
			}

			/// <summary>
			/// Appends _0, _1 and so on to the original name until it is neither a field name nor a
			/// reserved Rel2 name; both loops share the counter. Example: with Rel2Names {X, X_0}
			/// and no field X, the result is X_1.
			/// </summary>
			private string ValidateRel2NameInTable(string relName, Table t)
			{
				int i = 0;
				string initialName = relName;
				while (t.FieldNames.Contains(relName))
				{
					relName = initialName + string.Format("_{0}", i++);
				}
				while (t.FieldNames.Contains(relName) || t.Rel2Names.Contains(relName))
				{
					relName = initialName + string.Format("_{0}", i++);
				}
				return relName;
			}

			private void AddTable(ITableMetaData table)
			{
				AddOneTable(table);
				AddGroupOrMemberTables(table);
			}

			/// <summary>
			/// A group member adds its group table. Any other table is treated as a possible group
			/// base and adds every subtype found under its TableName, which may be none.
			/// </summary>
			private void AddGroupOrMemberTables(ITableMetaData table)
			{
				if (table.IsGroupMember())
				{
					// The group table must resolve here, because InitGroupAndMember indexes
					// m_tables with both refs.
					var groupTable = MetaDataRelationshipSave.FindTableForSave(m_newTable, table.GetGroupTableRef(), m_sessionContext, m_connection);
					if (groupTable == null)
					{
						groupTable = MetaDataRelationshipSave.FindTableForSaveFromAdditionalData(m_sessionContext, table.GetGroupTableRef());
					}
					AddOneTable(groupTable);
					InitGroupAndMember(groupTable.TableRef, table.TableRef);
				}
				else
				{
					// all subtypes
					var members = MetaDataRelationshipSave.FindTableSubtypesForSave(m_newTable, table.TableName, m_sessionContext, m_connection);
					foreach (ITableMetaData member in members)
					{
						AddOneTable(member);
						InitGroupAndMember(table.TableRef, member.TableRef);
					}
				}
			}

			/// <summary>
			/// Links a member and its group both ways; both must already be registered in m_tables.
			/// </summary>
			private void InitGroupAndMember(string groupTableRef, string memberTableRef)
			{
				m_tables[memberTableRef].GroupTableRef = groupTableRef;
				if (m_tables[groupTableRef].MemberTableRefs == null)
				{
					m_tables[groupTableRef].MemberTableRefs = new HashSet<string>();
				}
				m_tables[groupTableRef].MemberTableRefs.Add(memberTableRef);
			}

			/// <summary>
			/// Registers a table only once, with its field names. Of its stored Rel2 entries, only
			/// those that point at the table being saved and whose far name is already reserved
			/// there are counted as used.
			/// </summary>
			private void AddOneTable(ITableMetaData t)
			{
				if (m_tables.ContainsKey(t.TableRef))
				{
					// do not repeat
					return;
				}

				Table newT = new Table
				{
					TableRef = t.TableRef
				};
				m_tables.Add(t.TableRef, newT);

				newT.FieldNames.UnionWith(t.Fields.Keys);

				if (t.Rel2 == null)
				{
					return;
				}

				// The filter reads the saving table's Rel2Names, which the constructor registers
				// before any other table.
				foreach (var rel2 in t.Rel2.Values.Where(
					r => r.TableRefThere == m_newTable.TableRef &&
					     m_tables[m_newTable.TableRef].Rel2Names.Contains(r.ThereName)))
				{
					// Names in other table related to this table
					newT.Rel2Names.Add(rel2.HereName);
				}
			}
		}
		#endregion
	}
}
