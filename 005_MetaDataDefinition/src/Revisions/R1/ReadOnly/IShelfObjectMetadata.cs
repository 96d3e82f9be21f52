/*
 * Names the shelf object of a table, with a display name and an expression that computes its
 * title.
 */
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IShelfObjectMetadata : IReadOnlyMetaData
	{
		string Id { get; }
		string DisplayName { get; }
		string TableRef { get; }
		IExpressionMetaData CalculatedTitleExpression { get; }
	}
}
