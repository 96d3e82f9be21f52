/*
 * Read-only expression: parsed node tree, referenced fields, source text and validation status,
 * with Clone and ExpressionEquals for comparing two expressions.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IExpressionMetaData
	{
		IExpressionNode Tree { get; }
		IReadOnlyList<string> FieldRefs { get; }
		string Source { get; }
		string Name { get; }
		string Description { get; }
		bool IsFullExpression { get; }
		ExpressionValidationStatus ValidationStatus { get; }
		object Clone();

		bool ExpressionEquals(IExpressionMetaData other);
	}
}
