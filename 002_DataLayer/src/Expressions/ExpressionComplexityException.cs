/*
 * Exception type with no message or data of its own, only a parameterless constructor.
 */
using System;

namespace DataLayer.Expressions
{
	public class ExpressionComplexityException : Exception
	{
		public ExpressionComplexityException()
		{

		}
	}
}
