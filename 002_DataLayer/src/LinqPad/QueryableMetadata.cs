/*
 * Provides a re-linq queryable over T. The second constructor wires a parser and executor into a
 * DefaultQueryProvider. The provider then uses the first constructor to create each derived query
 * as this type.
 */
using System.Linq;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1;
using Remotion.Linq;
using Remotion.Linq.Parsing.Structure;

namespace DataLayer.LinqPad
{
	public class QueryableMetadata<T> : QueryableBase<T>
	{
		public QueryableMetadata(IQueryProvider provider, Expression expression)
			: base(provider, expression)
		{
		}

		public QueryableMetadata(IQueryParser queryParser, IQueryExecutor executor)
			: base(new DefaultQueryProvider(typeof(QueryableMetadata<>), queryParser, executor))
		{
		}
	}
}
