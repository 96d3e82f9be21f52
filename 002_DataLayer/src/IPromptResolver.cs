/*
 * Finds prompt data by name within an expression evaluation context.
 */
using System;

namespace DataLayer
{
	public interface IPromptResolver
	{
		PromptData FindPromptData(String name, IExpressionEvalContext ec);
	}
}
