/*
 * Builds setup lists for classes derived from SetupListItem by combining records read from the
 * database with objects staged in a state table, which is keyed by the class's full type name.
 * GetListItems merges the two sources and sorts by title, and GetDropDownList turns those items
 * into string rows. The remaining helpers use reflection over attributed members to fill values,
 * collect values and call per-class hooks, or they load, remove and clear records. RemoveListItem
 * deletes an item from both stores inside one transaction, and FinishSubSection clears every
 * staged object of a class.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using ServiceManager.Shared;
using System.Reflection;
using ServiceManager.CentralConfig.Contract;
using MetaDataDefinition.Revisions.R1;
using System.Data;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
	internal static partial class ApplicationSetupGenericController
	{
		/// <summary>
		/// Opens a connection only for this call and returns every item, including ones that exist
		/// only in the state table.
		/// </summary>
		public static List<T> GetListItems<T>(ISessionContext ctx) where T : SetupListItem, new()
		{
			using (IConnection conn = new Connection(ctx))
			{
				return GetListItems<T>(conn, ctx, false);
			}
		}

		public static List<T> GetListItems<T>(ISessionContext ctx, bool bExistingOnly) where T : SetupListItem, new()
		{
			using (IConnection conn = new Connection(ctx))
			{
				return GetListItems<T>(conn, ctx, bExistingOnly);
			}
		}

		/// <summary>
		/// The dictionary and the member list start empty and are handed to LoadListFromDB.
		/// Afterwards tidToListItem is read as a map from record id to loaded item, and
		/// stateItemsMembers as the members to copy from state objects.
		/// </summary>
		public static List<T> GetListItems<T>(IConnection conn, ISessionContext ctx, bool bExistingOnly) where T : SetupListItem, new()
		{
			List<T> items = new List<T>();
			Dictionary<string, T> tidToListItem = new Dictionary<string, T>();
			List<KeyValuePair<MemberInfo, string>> stateItemsMembers = new List<KeyValuePair<MemberInfo, string>>();

			List<T> tableItems = LoadListFromDB<T>(conn, ctx, tidToListItem, stateItemsMembers, null);

			// With bExistingOnly set, only database rows are returned and state objects are
			// ignored.
			if (bExistingOnly == false)
			{
				foreach (StateObject stateItem in StateTableHelper.GetObjects(conn, typeof(T).FullName))
				{
					if (tidToListItem.ContainsKey(stateItem.Id) == false)
					{

						// A state-only object becomes a new item that starts unselected; its
						// standard flag comes from IsOutOfBox.
						T listItem = new T() { id = stateItem.Id, title = stateItem.Title, parentId = stateItem.ParentId, 
                                                selected = false, standard = stateItem.IsOutOfBox };
						foreach (KeyValuePair<MemberInfo, string> info in stateItemsMembers)
						{
							// Only keys present in the state object are copied, and a tracked
							// member that is not a setup member makes the whole load fail.
							if (stateItem.ContainsKey(info.Key.Name))
								if (info.Key.IsSetupMember())
									info.Key.SetupSetValue(listItem, stateItem[info.Key.Name]);
								else
									throw new ApplicationException(string.Format("Problems with '{0}' property.", info.Key.Name));
						}
						tableItems.Add(listItem);
					}
					else
					{
						// For an id already loaded from the database, the state object only
						// supplies the selected flag and leaves the other values alone.
						if (stateItem.ContainsKey("selected") == true)
							tidToListItem[stateItem.Id].selected = (bool)stateItem["selected"];
					}
				}
			}
			// The sort ignores case, so the titles "b", "A" and "c" come out as "A", "b", "c".
			tableItems.Sort(delegate (T x, T y) { return String.Compare(x.title, y.title, true); });
			return tableItems;
		}

		public static List<string[]> GetDropDownList<T>(ISessionContext ctx) where T : SetupListItem, new()
		{
			using (IConnection conn = new Connection(ctx))
			{
				return GetDropDownList<T>(conn, ctx, false);
			}
		}

		public static List<string[]> GetDropDownList<T>(ISessionContext ctx, bool bExistingOnly) where T : SetupListItem, new()
		{
			using (IConnection conn = new Connection(ctx))
			{
				return GetDropDownList<T>(conn, ctx, bExistingOnly);
			}
		}

		/// <summary>
		/// Each item becomes one string array, with one entry per drop-down member.
		/// </summary>
		public static List<string[]> GetDropDownList<T>(IConnection conn, ISessionContext ctx, bool bExistingOnly) where T : SetupListItem, new()
		{
			List<string[]> result = new List<string[]>();

			List<T> items = GetListItems<T>(conn, ctx, bExistingOnly);

			// NonPublic is included so that internal properties count, such as
			// ChangeType.DropDownTitle.
			MemberInfo[] ddMembersArray = typeof(T).GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			List<MemberInfo> ddMembersList = new List<MemberInfo>();
			foreach (MemberInfo ddInfo in ddMembersArray)
				if (ddInfo.IsDropDownMember() == true)
					ddMembersList.Add(ddInfo);
			if (ddMembersList.Count == 0)
				throw new ApplicationException(string.Format("Malformed SetupItem class {0}", typeof(T).FullName));

			// DropDownComparer sets the column order, so every row has its values in the same
			// sequence.
			ddMembersList.Sort(new DropDownComparer());

			foreach (T listItem in items)
			{
				string[] data = new string[ddMembersList.Count];
				for (int i = 0; i < ddMembersList.Count; i++)
					data[i] = ddMembersList[i].SetupGetValue(listItem).ToString();

				result.Add(data);
			}
			return result;
		}

		/// <summary>
		/// Passes true for inherit, so base classes are searched as well. A class with no
		/// SetupClassAttribute makes this method throw.
		/// </summary>
		public static SetupClassAttribute GetSetupClassAttr<T>()
		{
			var list = typeof(T).GetCustomAttributes(typeof(SetupClassAttribute), true);
			if (list.Length > 0)
				return (SetupClassAttribute)list[0];

			throw new ApplicationException("Invalid generic class used.");
		}

		/// <summary>
		/// Fills non-public attributed members from the state object with the same id, or from the
		/// attribute's DefaultValue when the state has no entry for them.
		/// </summary>
		private static void GetNonClientPropsFromStateTable<T>(IConnection conn, T info)
			where T : SetupListItem
		{
			StateObject stateO = StateTableHelper.GetObject(conn, typeof(T).FullName, info.id);
			// When nothing is staged, an empty object is used, so only defaults apply; that object
			// is not saved here.
			if (stateO == null)
				stateO = new StateObject() { Class = typeof(T).FullName, Id = info.id };

			// Only non-public instance members are visited, so public fields are never touched by
			// this method.
			MemberInfo[] members = typeof(T).GetMembers(BindingFlags.Instance | BindingFlags.NonPublic);
			foreach (MemberInfo info4 in members)
			{
				if (info4.IsPublicField() == false)
				{
					var sas = info4.GetCustomAttributes(typeof(SetupPropAttribute), true);
					if (sas.Length > 0)
					{
						SetupPropAttribute attr = (SetupPropAttribute)sas[0];

						if (stateO.ContainsKey(info4.Name))
							info4.SetupSetValue(info, stateO[info4.Name]);

						else if (attr.DefaultValue != null)
						{
							// Defaults are applied only to fields. A decimal field needs
							// Convert.ToDecimal because decimal cannot be an attribute argument
							// type.
							if (info4.MemberType == MemberTypes.Field)
							{
								var fieldInfo = (FieldInfo)info4;
								if (fieldInfo.FieldType == typeof(decimal))
									fieldInfo.SetValue(info, Convert.ToDecimal(attr.DefaultValue));
								else
									fieldInfo.SetValue(info, attr.DefaultValue);
							}
							else
								throw new ApplicationException(string.Format("Problems with '{0}' property.", info4.Name));
						}
					}
				}
			}
		}

		/// <summary>
		/// Looks for static methods of this name on ApplicationSetupController and invokes the
		/// first generic one whose parameter count matches, closed over t.
		/// </summary>
		private static Object InvokeGeneric(string method, Type t, params Object[] parameters)
		{
			var methodTmp = typeof(ApplicationSetupController).GetMember(method, MemberTypes.Method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.InvokeMethod | BindingFlags.Static);
			if (methodTmp.Length == 0)
				throw new ApplicationException(string.Format("Invoke {0} failed - no such method found", method));
			else
				foreach (MethodInfo m in methodTmp)
					if ((m.IsGenericMethod == true) && (m.GetParameters().Length == parameters.Length))
						return m.MakeGenericMethod(t).Invoke(null, parameters);

			throw new ApplicationException(string.Format("Invoke {0} failed - no method with specified parameters found", method));
		}

		#region Working with strongly typed list items
		/// <summary>
		/// Calls a public instance method named eventName with the arguments (conn, ctx,
		/// transaction, values). If the class has no such method, or has more than one overload,
		/// nothing happens.
		/// </summary>
		private static void FireListItemEvent<T>(T listItem, string eventName, IConnection conn, ISessionContext ctx,
			ObjectTransaction transaction, Dictionary<string, object> values)
			where T : SetupListItem
		{
			MemberInfo[] members = typeof(T).GetMember(eventName, MemberTypes.Method, BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod);
			if (members.Length == 1)
				((MethodInfo)members[0]).Invoke(listItem, new object[] { conn, ctx, transaction, values });
		}

		/// <summary>
		/// Adds one entry per FieldRef. A key that is already present is left unchanged, so values
		/// supplied earlier win, and when two members share a FieldRef the one reflection lists
		/// first is used.
		/// </summary>
		private static void GetListItemValues<T>(T info, Dictionary<string, object> values)
			where T : SetupListItem
		{
			MemberInfo[] members = typeof(T).GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			foreach (MemberInfo info4 in members)
			{
				if (info4.IsSetupMember() == true)
				{
					SetupPropAttribute attr = info4.GetSetupPropAttribute();
					if (values.ContainsKey(attr.FieldRef) == false)
						values.Add(attr.FieldRef, info4.SetupGetValue(info));
				}

				if (info4.IsConstantWhereMember() == true)
				{
					ConstantWherePropAttribute attr = info4.GetConstantWherePropAttribute();
					if (values.ContainsKey(attr.FieldRef) == false)
						values.Add(attr.FieldRef, info4.SetupGetValue(info));
				}
			}
		}
		#endregion

		/// <summary>
		/// recId is passed as the filter. No match returns null, one match gets its parentId set to
		/// parentRecId, and more than one match throws.
		/// </summary>
		internal static T LoadObjectFromDb<T>(IConnection conn, ISessionContext ctx, string recId, string parentRecId) where T : SetupListItem, new()
		{
			List<T> items = new List<T>();
			Dictionary<string, T> tidToListItem = new Dictionary<string, T>();
			List<KeyValuePair<MemberInfo, string>> stateItemsMembers = new List<KeyValuePair<MemberInfo, string>>();

			List<T> tableItems = LoadListFromDB<T>(conn, ctx, tidToListItem, stateItemsMembers, recId);

			switch (tableItems.Count)
			{
				case 0:
					return default(T);
				case 1:
					tableItems[0].parentId = parentRecId;
					return tableItems[0];
				default:
					throw new ApplicationException("Ambigious recId");
			};
		}

		/// <summary>
		/// The item is looked up in the state table first and in the database second. A standard
		/// item is refused before anything is deleted.
		/// </summary>
		public static void RemoveListItem<T>(ISessionContext ctx, string id) where T : SetupListItem, new()
		{
			using (IConnection conn = new Connection(ctx))
			{
				ITransaction tr = conn.StartTransaction();

				T handler = StateTableHelper.LoadListItemFromState<T>(conn, id) ?? LoadObjectFromDb<T>(conn, ctx, id);

				if (handler.standard == true)
					throw new ApplicationException("You may not remove predefined object.");


				// The database row and the state object are deleted in the same transaction, and
				// both deletions become final only when Commit is reached.
				DeleteListItemFromDB<T>(conn, ctx, id);
				StateTableHelper.DeleteObject(conn, typeof(T).FullName, id);

				tr.Commit();
			}
		}

		/// <summary>
		/// Removes every staged state object of class T, whatever its id.
		/// </summary>
		public static void FinishSubSection<T>(ISessionContext ctx)
		{
			using (IConnection conn = new Connection(ctx))
			{
				StateTableHelper.DeleteAllObjects(conn, typeof(T).FullName);
			}
		}
	}
}
