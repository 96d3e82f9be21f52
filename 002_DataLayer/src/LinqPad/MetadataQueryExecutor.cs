/*
 * Runs re-linq query models against metadata. MetadataQueryModelVisitor turns the model into a
 * predicate, which is compiled and passed with the stored session context to Meta.Readonly.GetAll.
 * The scalar and single results come from that same collection. Calls made through the
 * IQueryExecutor interface throw NotSupportedException. Only the public methods on the concrete
 * type, where T must be an IReadOnlyMetaData class, run queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DataLayer;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ActivityManagement;
using Remotion.Linq;
using ServiceManager.Shared.Utilities.Expressions;
using ServiceManager.Shared.Utilities.Reflection;

namespace DataLayer.LinqPad
{
	public class MetadataQueryExecutor : IQueryExecutor
	{
		private readonly ISessionContext _sessionContext;

		public MetadataQueryExecutor(ISessionContext sessionContext)
		{
			_sessionContext = sessionContext;
		}

		public IEnumerable<T> ExecuteCollection<T>(QueryModel queryModel) where T : class, IReadOnlyMetaData, new()
		{
            Expression<Func<T, bool>> lambda = MetadataQueryModelVisitor.GenerateMetadataQuery<T>(queryModel);
            return Meta.Readonly.GetAll<T>(_sessionContext, lambda.Compile(), null);
		}

		public T ExecuteScalar<T>(QueryModel queryModel) where T : class, IReadOnlyMetaData, new()
		{
			// Single throws when the query matches no items or more than one.
			return ExecuteCollection<T>(queryModel).Single();
		}

		public T ExecuteSingle<T>(QueryModel queryModel, bool returnDefaultWhenEmpty) where T : class, IReadOnlyMetaData, new()
		{
			// With the flag set, an empty result gives null. More than one match still throws.
			// Only one branch runs, so the query executes once.
			return returnDefaultWhenEmpty
				? ExecuteCollection<T>(queryModel).SingleOrDefault()
				: ExecuteCollection<T>(queryModel).Single();
		}

		IEnumerable<T> IQueryExecutor.ExecuteCollection<T>(QueryModel queryModel)
		{
			throw new NotSupportedException();
		}

		T IQueryExecutor.ExecuteScalar<T>(QueryModel queryModel)
		{
			throw new NotSupportedException();
		}

		T IQueryExecutor.ExecuteSingle<T>(QueryModel queryModel, bool returnDefaultWhenEmpty)
		{
			throw new NotSupportedException();
		}
	}
}
