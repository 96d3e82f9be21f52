/*
 * Pairs a selector qualifier type with its argument values.
 */
using System;
using System.Collections.Generic;

namespace DataLayer
{
	public interface ISelectorQualifier
	{
		SelectorQualifierType Qualifier { get; }
		IEnumerable<Object> Arguments { get; }
	}
}
