/*
 * Walks a re-linq QueryModel through the base visitor's clause visits. GenerateMetadataQuery
 * builds a fresh visitor for each call and visits the model.
 */
using System;
using System.Linq.Expressions;
using DataLayer;
using Remotion.Linq;
using Remotion.Linq.Clauses;
using Remotion.Linq.Parsing;
using Remotion.Linq.Parsing.Structure;
using ServiceManager.Shared.Utilities.Expressions;
using Contains = ServiceManager.Shared.Utilities.Expressions.Contains;
using LeftOuterJoin = ServiceManager.Shared.Utilities.Expressions.LeftOuterJoin;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.LinqPad
{
	public class MetadataQueryModelVisitor : QueryModelVisitorBase
	{
        public static Expression<Func<T, bool>> GenerateMetadataQuery<T>(QueryModel queryModel)
        {
	        var visitor = new MetadataQueryModelVisitor();
	        visitor.VisitQueryModel(queryModel);

	        return null;
        }

        /// <summary>
        /// The select clause is visited first, then the main from clause, the body clauses in
        /// order, and the result operators last. Each clause is given the whole query model.
        /// </summary>
        public override void VisitQueryModel(QueryModel queryModel)
        {
          	queryModel.SelectClause.Accept(this, queryModel);
            queryModel.MainFromClause.Accept(this, queryModel);
            VisitBodyClauses(queryModel.BodyClauses, queryModel);
            VisitResultOperators(queryModel.ResultOperators, queryModel);

        }

	}
}
