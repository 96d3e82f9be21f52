/*
 * A named, reusable expression on a table, with its data type, the parsed expression, a
 * pretty-printed text form and last-change details.
 */
using System;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IStoredExpressionMetaData : IReadOnlyMetaData
	{
		string Id { get; }
		string Name { get; }
		string TableRef { get; }
		string Description { get; }
		string DataType { get; }
		IExpressionMetaData Expression { get; }
		string ExpressionPrettyText { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
	}
}
