/*
 * Loads setup list items of a given type from the database table named by the type's setup class
 * attribute, filling members marked as setup members by reflection, and keeps a parallel record
 * per item in the state store through StateTableHelper. Saving writes the table row first, as an
 * insert or an update inside an object transaction. It then writes the state record with selected
 * true, and both are committed together on one connection transaction. Deactivating writes only
 * the state record, with selected false, and leaves the table row in place. Types whose attribute
 * has no table reference skip every database step and use the state store alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DataLayer;
using HEAT.SelfService.Models.scObjects;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
	internal static partial class ApplicationSetupGenericController
	{
		/// <summary>
		/// Besides returning the items, this fills two caller-owned collections: stateItemsMembers
		/// gets each public setup field with its field reference, and tidToListItem gets the first
		/// item seen for each id. A non-null recId narrows the query to that single record.
		/// </summary>
		private static List<T> LoadListFromDB<T>(IConnection conn, ISessionContext ctx, Dictionary<string, T> tidToListItem,
			List<KeyValuePair<MemberInfo, string>> stateItemsMembers, string recId) where T : SetupListItem, new()
		{
			var items = new List<T>();
			// Non-public instance members are included, so setup and constant-where attributes may
			// sit on private members too.
			var members = typeof(T).GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			var setupMembers = members.Where(m => m.IsSetupMember()).ToList();
			foreach (var member in setupMembers.Where(m => m.IsPublicField()))
			{
				// This runs before the table check, so callers get the member list even for types
				// with no table.
				stateItemsMembers.Add(new KeyValuePair<MemberInfo, string>(member, member.GetSetupPropAttribute().FieldRef));
			}

			var attr = GetSetupClassAttr<T>();
			if (string.IsNullOrEmpty(attr.TableRef))
			{
				return items;
			}

			var query = new ObjectQuery(ctx) { Connection = conn };
			var table = query.AddTable(attr.TableRef);
			// RecId and Title are always fetched. Empty references are dropped, and references
			// that differ only in case are fetched once, for example a member mapped to the same
			// column as Title.
			var fieldRefs = new List<string> { attr.RecId, attr.Title };
			fieldRefs.AddRange(setupMembers.Select(m => m.GetSetupPropAttribute().FieldRef));
			query.AddFields(table.TableKey, fieldRefs.Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase));

			// Each constant-where attribute adds an equality filter on its column. The value is
			// turned into a string with invariant culture, so 1.5 becomes "1.5" in any locale, and
			// a null value compares the column to null.
			foreach (var member in members.Where(m => m.IsConstantWhereMember()))
			{
				var where = member.GetConstantWherePropAttribute();
				var value = where.Value == null ? null : Convert.ToString(where.Value, System.Globalization.CultureInfo.InvariantCulture);
				var fieldRef = where.FieldRef;
				query.AddWhere(r => r.of[table, fieldRef] == value);
			}
			if (recId != null)
			{
				var idField = attr.RecId;
				query.AddWhere(r => r.of[table, idField] == recId);
			}

			foreach (Record record in query)
			{
				var id = record.of[table, attr.RecId].FetchString();
				// Every loaded item starts as selected. Its standard flag comes from one
				// state-store lookup per row, keyed by the type's full name and the id.
				var item = new T
				{
					id = id,
					title = record.of[table, attr.Title].FetchString(),
					selected = true,
					standard = StateTableHelper.IsOutOfBox(conn, typeof(T).FullName, id)
				};
				foreach (var member in setupMembers)
				{
					var value = record.of[table, member.GetSetupPropAttribute().FieldRef].GetValue();
					// Null and DBNull columns leave the member at the default the new item already
					// has.
					if (value != null && value != DBNull.Value)
					{
						member.SetupSetValue(item, ConvertSetupValue(member, value));
					}
				}
				// With duplicate ids the dictionary keeps the first item, but every item still
				// goes into the returned list.
				if (id != null && !tidToListItem.ContainsKey(id))
				{
					tidToListItem.Add(id, item);
				}
				items.Add(item);
			}
			return items;
		}

		internal static T LoadObjectFromDb<T>(IConnection conn, ISessionContext ctx, string recId) where T : SetupListItem, new()
		{
			return LoadObjectFromDb<T>(conn, ctx, recId, null);
		}

		// the record of an item that the wizard made, which RemoveListItem removes with the item's state
		private static void DeleteListItemFromDB<T>(IConnection conn, ISessionContext ctx, string id) where T : SetupListItem, new()
		{
			var attr = GetSetupClassAttr<T>();
			// An id with no table, or one that has no stored record, is a silent no-op.
			if (string.IsNullOrEmpty(attr.TableRef) || LoadObjectFromDb<T>(conn, ctx, id) == null)
			{
				return;
			}
			var response = new SaveAndActionResponse { status = "OK" };
			using (var transaction = new ObjectTransaction(ctx, conn))
			{
				transaction.AddDelete(attr.TableRef, id);
				transaction.Execute(response.errors, new ExecuteAction(), response);
				// Errors are collected in the response rather than thrown, so they are checked
				// here and rethrown as one ApplicationException.
				if (response.errors.HasErrors())
				{
					throw new ApplicationException(response.errors.GetMessageText());
				}
			}
		}

		public static List<T> GetListItems<T>(IConnection conn, ISessionContext ctx, bool addEmptyItem, bool bExistingOnly = false) where T : SetupListItem, new()
		{
			var items = GetListItems<T>(conn, ctx, bExistingOnly);
			if (addEmptyItem)
			{
				// The blank entry has empty id and title and default values for everything else;
				// it always sits at index 0.
				items.Insert(0, new T { id = string.Empty, title = string.Empty });
			}
			return items;
		}

		public static T DeactivateListItem<T>(ISessionContext ctx, string id, string parentRecId = null) where T : SetupListItem, new()
		{
			using (IConnection conn = new Connection(ctx))
			{
				// The table record, looked up with the parent id, wins. The state store is the
				// fallback for items that exist only there.
				var item = LoadObjectFromDb<T>(conn, ctx, id, parentRecId) ?? StateTableHelper.LoadListItemFromState<T>(conn, id);
				if (item == null)
				{
					throw new ApplicationException(string.Format("Item {0} was not found.", id));
				}

				// A missing state record is created. Only the state changes; the table row is not
				// touched.
				var state = StateTableHelper.GetObject(conn, typeof(T).FullName, id) ?? new StateObject { Class = typeof(T).FullName, Id = id };
				state.Title = item.title;
				state.IsOutOfBox = item.standard;
				// An explicit parentRecId overrides the item's own parent.
				state.ParentId = parentRecId ?? item.parentId;
				state["selected"] = false;
				StateTableHelper.SaveObject(conn, state);

				item.selected = false;
				return item;
			}
		}

		public static T SaveListItem<T>(ISessionContext ctx, T item) where T : SetupListItem, new()
		{
			var attr = GetSetupClassAttr<T>();
			// Validation runs before any connection is opened, so a rejected item writes nothing.
			attr.CheckValid(item);

			using (IConnection conn = new Connection(ctx))
			{
				// Both the table write and the state write run inside this transaction. Commit is
				// reached only when neither throws.
				ITransaction tr = conn.StartTransaction();

				if (!string.IsNullOrEmpty(attr.TableRef))
				{
					var values = new Dictionary<string, object>();
					values[attr.Title] = item.title;
					// An empty id, or an id with no stored record, takes the insert path.
					var existing = string.IsNullOrEmpty(item.id) ? null : LoadObjectFromDb<T>(conn, ctx, item.id, item.parentId);
					var response = new SaveAndActionResponse { status = "OK" };
					using (var transaction = new scObjectTransaction(ctx, conn))
					{
						if (existing == null)
						{
							GetNonClientPropsFromStateTable(conn, item);
							FireListItemEvent(item, "BeforeInsert", conn, ctx, transaction, values);
							GetListItemValues(item, values);
							// The id generated by the insert replaces the item's id, so the state
							// record below is keyed by it. A new item is never standard.
							item.id = transaction.Insert(attr.TableRef, values, response.errors);
							item.standard = false;
						}
						else
						{
							// On update, standard is taken from the stored record, so a client
							// value is ignored.
							item.standard = existing.standard;
							FireListItemEvent(item, "BeforeUpdate", conn, ctx, transaction, values);
							GetListItemValues(item, values);
							// Any RecId entry is dropped so the key column is not part of the
							// update set.
							values.Remove(attr.RecId);
							transaction.Update(attr.TableRef, item.id, values, response.errors);
						}

						transaction.Execute(response.errors, new ExecuteAction(), response);
						if (response.errors.HasErrors())
						{
							throw new ApplicationException(response.errors.GetMessageText());
						}
					}
				}

				// For types without a table, the item's id is used exactly as given.
				var state = StateTableHelper.GetObject(conn, typeof(T).FullName, item.id) ?? new StateObject { Class = typeof(T).FullName, Id = item.id };
				state.Title = item.title;
				state.IsOutOfBox = item.standard;
				state.ParentId = item.parentId;
				state["selected"] = true;
				StateTableHelper.SaveObject(conn, state);

				tr.Commit();
			}

			item.selected = true;
			return item;
		}

		/// <summary>
		/// Converts a database value to the member's declared type, unwrapping Nullable first. A
		/// long 5 for an int? member becomes int 5, and a decimal 1.5 for a string member becomes
		/// "1.5". Values already of the target type pass through unchanged. Members that are
		/// neither field nor property fail at the cast.
		/// </summary>
		private static object ConvertSetupValue(MemberInfo member, object value)
		{
			var type = member.MemberType == MemberTypes.Field ? ((FieldInfo)member).FieldType : ((PropertyInfo)member).PropertyType;
			var target = Nullable.GetUnderlyingType(type) ?? type;
			if (target.IsInstanceOfType(value))
			{
				return value;
			}
			if (target == typeof(string))
			{
				return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
			}
			return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
