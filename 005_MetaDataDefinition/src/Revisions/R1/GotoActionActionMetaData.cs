/*
 * Quick action that only adds the id of another action to target.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class GotoActionActionMetaData : QuickActionMetaData
	{
		public string TargetActionId { get; set; }
	}
}
