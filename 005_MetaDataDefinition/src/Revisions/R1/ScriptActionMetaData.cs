/*
 * A quick action whose only setting of its own is the script text in ExecScript.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class ScriptActionMetaData : QuickActionMetaData
	{
		public string ExecScript { get; set; }
	}
}
