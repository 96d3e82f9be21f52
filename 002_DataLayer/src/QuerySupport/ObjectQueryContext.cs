/*
 * Turns a plain string table reference into a queryable: the reference names an empty dynamic
 * type, which is wrapped as ObjectResource<> inside ObjectQueryable<>, and queries on it run
 * through ObjectQueryExecutor on the same session.
 */
using System;
using Remotion.Linq;
using Remotion.Linq.Parsing.Structure;

namespace DataLayer.QuerySupport
{
	public class ObjectQueryContext : ObjectQueryContextBase
	{
		public ObjectQueryContext(ISessionContext sessionContext)
			: base(sessionContext)
		{
		}

		public virtual System.Linq.IOrderedQueryable CreateQuery(string tableRef)
		{
			return CreateQuery(tableRef, typeof(ObjectResource<>), typeof(ObjectQueryable<>));
		}

		protected override IQueryExecutor CreateQueryExecutor()
		{
			return new ObjectQueryExecutor(SessionContext);
		}

		protected override string GetObjectResourceTypeFullName<T>(T objectResourceSpecifier)
		{
			string objectResourceTypeName = GetObjectResourceTypeName(objectResourceSpecifier);
			return DynamicAssemblyModuleNamespaceName + "." + objectResourceTypeName;
		}

		protected override string GetObjectResourceTypeName<T>(T objectResourceSpecifier)
		{
			// The specifier must be a non-null string, and each "#" becomes "__", so "crm#contact"
			// yields the type name "crm__contact".
			return (objectResourceSpecifier as string).Replace("#", "__");
		}
	}
}
