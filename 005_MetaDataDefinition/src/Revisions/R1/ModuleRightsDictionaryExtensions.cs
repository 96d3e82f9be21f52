/*
 * Lets a dictionary of concrete ModuleRightsMetaData answer a lookup into an out
 * IModuleRightsMetaData. The dictionary's own TryGetValue cannot do this, because out parameter
 * types must match exactly. A miss gives null and false.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public static class ModuleRightsDictionaryExtensions
	{
		public static bool TryGetValue(this IDictionary<string, ModuleRightsMetaData> rights, string key, out IModuleRightsMetaData value)
		{
			ModuleRightsMetaData found;
			var result = rights.TryGetValue(key, out found);
			value = found;
			return result;
		}
	}
}
