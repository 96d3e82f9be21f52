/*
 * Static lookup from each read-only exclusion component key to its component name string.
 */
using System.Collections.Generic;

namespace CentralConfig.Contract
{
	public static class MetaDataReadOnlyExclusion
	{
		/// <summary>
		/// Each of the four enum members has exactly one entry, named as the member; a new member
		/// needs an entry here, since indexing a missing key throws KeyNotFoundException.
		/// </summary>
		public static readonly IDictionary<MetaReadOnlyExclusionComponentKey, string> supportedComponents = new Dictionary<MetaReadOnlyExclusionComponentKey, string>
		{
			{ MetaReadOnlyExclusionComponentKey.Workflows, "Workflows" },
			{ MetaReadOnlyExclusionComponentKey.WorkflowDefinitions, "WorkflowDefinitions" },
			{ MetaReadOnlyExclusionComponentKey.WorkflowManager, "WorkflowManager" },
			{ MetaReadOnlyExclusionComponentKey.RulesSystem, "RulesSystem" }
		};
	}
}
