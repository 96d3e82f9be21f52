/*
 * Module rights: a SecurityRight per item, keyed by string.
 */
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class ModuleRightsMetaData : IModuleRightsMetaData
	{
		public Dictionary<string, SecurityRight> ItemRights { get; set; }
	}
}
