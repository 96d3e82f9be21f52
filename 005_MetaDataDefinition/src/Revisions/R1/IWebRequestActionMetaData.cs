/*
 * Quick action contract with URL and body expressions and a read-only list of request headers.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IWebRequestActionMetaData : IQuickActionMetaData
	{
		IExpressionMetaData UrlExpression { get; }
		IExpressionMetaData BodyExpression { get; }
		IReadOnlyList<WebRequestHeader> Headers { get; }
	}
}
