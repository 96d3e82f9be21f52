/*
 * Picks a value out of a container value by selector and qualifier.
 */
using System;

namespace DataLayer
{
	public interface ISelectionResolver
	{
		Object GetValue(Object containerValue, String selector, ISelectorQualifier qualifier, ExpressionEvals expressionEvals);
	}
}
