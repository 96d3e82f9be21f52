/*
 * Generic LINQ queryable for object resources; all three constructors forward to re-linq's
 * QueryableBase, and the parser-plus-executor one is what ObjectQueryContextBase creates by
 * reflection.
 */
using System.Linq;
using System.Linq.Expressions;
using Remotion.Linq;
using Remotion.Linq.Parsing.Structure;

namespace DataLayer.QuerySupport
{
	public class ObjectQueryable<TObjectResource> : QueryableBase<TObjectResource>
	{
		public ObjectQueryable(IQueryProvider queryProvider)
			: base(queryProvider)
		{
		}

		public ObjectQueryable(IQueryProvider queryProvider, Expression expression)
			: base(queryProvider, expression)
		{
		}

		public ObjectQueryable(IQueryParser queryParser, IQueryExecutor queryExecutor)
			: base(queryParser, queryExecutor)
		{
		}
	}
}
