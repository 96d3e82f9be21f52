/*
 * A field resolver that also takes a selector qualifier and reports which qualifier types it
 * supports.
 */
using System;

namespace DataLayer
{
	public interface IQualifiedFieldResolver : IFieldResolver
	{
		Object GetValue(String fieldRef, ISelectorQualifier qualifier, ExpressionEvals expressionEvals);
		SelectorQualifierType SupportedQualifiers { get; }
	}
}
