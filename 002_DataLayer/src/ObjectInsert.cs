/*
 * Builds and runs a single-table insert. Values go through the shared SetValue conversion and
 * field-right checks. Execute then checks the role's insert right on the table, supplies a new
 * GUID primary key when none was set, and runs the statement.
 */
using System;
using System.Collections.Generic;
using DataLayer;

namespace DataLayer
{
	public class ObjectInsert : ObjectInsertUpdate
	{
		public ObjectInsert(ISessionContext context)
			: base(context, new Insert())
		{
		}

		public void SetValues(Dictionary<string, object> values)
		{
			foreach (var entry in values)
			{
				SetValue(entry.Key, entry.Value);
			}
		}

		public void SetValues(Dictionary<string, object> values, bool localized)
		{
			if (!localized)
			{
				SetValues(values);
				return;
			}
			
			foreach (var entry in values)
			{
				// A key such as "Title#_culture#de-CH" splits into three parts and is stored for
				// culture "de-CH". Any other key is passed on whole, as a plain field name.
				var components = entry.Key.Split('#');
				if (components.Length == 3 && components[1].Equals("_culture"))
				{
					SetValue(components[0], entry.Value, components[2]);
				}
				else
				{
					SetValue(entry.Key, entry.Value);
				}
			}
		}

		public override void               Execute()
		{
			base.Execute();

			if (!Security.Authorization.HasObjectRight(m_session, FirstTable.Table.TableRef, SecurityRight.InsertOnly))
				throw new Exception(S._S("ObjectInsert: role {0} has no rights to insert {1}", m_session.CurrentRole(),
					FirstTable.Table.TableRef));

			var pkey = FirstTable.Table.PrimaryKeyFieldRef;
			// A caller-supplied key is kept; only a missing key is generated, per application.
			if (!m_statement.Values.ContainsKey(pkey))
				m_statement.SetValue(pkey, ODB.NewGuid(m_session.ApplicationID()));

			if (m_tables.Count == 0)
				throw new Exception(S._S("ObjectInsert: insert: no tables"));
			m_statement.SetTable(m_firstTable.Table.TableName);
			m_statement.Execute();
		}
	}
}
