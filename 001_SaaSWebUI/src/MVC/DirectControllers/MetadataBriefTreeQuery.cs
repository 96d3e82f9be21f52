/*
 * Feeds tree queries from read-only metadata briefs of type T instead of table rows.
 * MetadataBriefTreeQuery plugs into BaseTreeQuery, and its CreateQuery returns a MetadataDataQuery
 * carrying the id expression plus optional filter and sort delegates. MetadataDataQuery loads
 * every brief of T for the session, then filters and orders them when asked. It turns each brief
 * into a dictionary field resolver keyed by T's public property names. The id field maps to the
 * supplied id expression, and requests for other fields are ignored because every property is
 * already exposed.
 */
using System;
using HEAT.WebUI.ClientObjectQuery;
using SaaS.WebUI.ClientData.Tree;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1;
using System.Collections.Generic;
using DataLayer;
using static DataLayer.Meta;
using Ext.Direct.Mvc;
using Ext.Direct.Mvc.Attributes;
using HEAT.WebUI.MetadataMetaQuery;
using Newtonsoft.Json;
using System.Reflection;
using System.Linq;
using TreeNode = HEAT.WebUI.ClientObjectQuery.TreeNode;

namespace SaaS.WebUI.MVC.DirectControllers
{
	public class MetadataBriefTreeQuery<T> : BaseTreeQuery where T: class, IReadOnlyMetaDataBrief
	{
		private Action<T, TreeNode, TreeNode> resultMapper = null;
		private IExpressionMetaData idExpression;
		private Func<T, bool> predicate;
		/// <summary>
		/// Despite its name, this delegate is used as the ordering key, not as a filter.
		/// </summary>
		private Func<T, string> predicate2;

		
		public MetadataBriefTreeQuery(ITreeNode containerMeta, 
			IExpressionMetaData idExpression,
			Func<T, bool> predicate = null, 
			Func<T, string> predicate2 = null)
			: base(containerMeta)
		{
			this.idExpression = idExpression;
			this.predicate = predicate;
			this.predicate2 = predicate2;
		}

		protected override DataQuery CreateQuery(ITreeContainer container, ISessionContext sessionContext)
		{
			// Builds a new query on each call and ignores the container and session context passed
			// in.
			return new MetadataDataQuery<T>(this.idExpression, predicate, predicate2);
		}
	}

	/// <summary>
	/// This actually executes the select query
	/// </summary>
	class MetadataDataQuery<T>: DataQuery where T: class, IReadOnlyMetaDataBrief
	{
		private IExpressionMetaData idExpression;
		
		private Func<T, bool> predicate;
		private Func<T, string> predicate2;
		

		public MetadataDataQuery(IExpressionMetaData idExpression,
			Func<T, bool> predicate = null, 
			Func<T, string> predicate2 = null)
		{
			this.idExpression = idExpression;
			this.predicate = predicate;
			this.predicate2 = predicate2;
		}

		public override FieldMapping AddIdField()
		{
			// Maps the caller's id expression onto the tree node's Id property.
			return new FieldMapping{Expression = this.idExpression, FieldProperty = TreeNodeFieldProperty.Id};
		}

		/// <summary>
		/// Left empty because GetRecords already exposes every public property of T.
		/// </summary>
		public override void AddField(string fieldName)
		{
		}

		public override IEnumerable<IFieldResolver> GetRecords(ISessionContext sessionContext)
		{
			// The property list is read once and reused for every item.
			System.Reflection.PropertyInfo[] propInfos = typeof(T).GetProperties();

			IEnumerable<T> items = Readonly.GetAllBrief<T>(sessionContext);
			if (predicate != null)
			{
				// ToList runs the filter at once, so later ordering works on a materialized list.
				items = items
					.Where(predicate)
					.ToList();
				// Ordering happens only inside the filter branch, so a sort delegate given without
				// a filter leaves the items in load order.
				if (predicate2 != null)
					items = items.OrderBy(predicate2);
			}

			// The projection is lazy: each resolver is built, and its property values are read,
			// only when the caller enumerates it.
			return items.Select<T, IFieldResolver>(m => {
				return GetPropResolver(m, propInfos);
			});
		}

		internal static IFieldResolver GetPropResolver(object instance, PropertyInfo[] props)
        {
            // Every resolver carries the fixed table name "TestTable".
            return new DictionaryFieldResolver(GetPropDictionary(instance, props), "TestTable");
        }

        private static System.Collections.Generic.Dictionary<string, object> GetPropDictionary(object instance, PropertyInfo[] props)
        {
            var list = new System.Collections.Generic.Dictionary<string, object>();
            foreach (var prop in props)
            {
                var val = prop.GetValue(instance);
                // Keys are property names; an exception thrown by a property getter propagates out
                // of the enumeration.
                list.Add(prop.Name, val);
            }

            return list;
        }
	}
}
