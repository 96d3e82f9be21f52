/*
 * Quick action contract with one expression for a popup's title and one for its content.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IPopupActionMetaData : IQuickActionMetaData
	{
		IExpressionMetaData TitleExpression { get; }
		IExpressionMetaData ContentExpression { get; }
	}
}
