/*
 * Maps item names to security rights; the dictionary is exposed as a mutable Dictionary, not as a
 * read-only one.
 */
using System.Collections.Generic;
using DataLayer;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IModuleRightsMetaData
	{
		Dictionary<string, SecurityRight> ItemRights { get; }
	}
}
