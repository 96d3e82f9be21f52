/*
 * Declares a class with no members other than an empty public constructor.
 */
using System.Linq.Expressions;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using ServiceManager.Cache;
using ServiceManager.Shared.Utilities.Expressions;
using ServiceManager.Shared.Utilities.Reflection;

namespace DataLayer.LinqPad
{
	public class MetadataExpressionTreeVisitor
	{
        public MetadataExpressionTreeVisitor() {}
	}
}
