/*
 * A named, described filter that can be switched off, holding its rules.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IFilterElement
	{
		string Name { get; }
		string Description { get; }
		bool IsEnabled { get; }
		List<FilterRule> FilterRules { get; }
	}
}
