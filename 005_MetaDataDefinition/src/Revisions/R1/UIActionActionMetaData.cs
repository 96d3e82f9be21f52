/*
 * Quick action carrying command data together with a separate __CommandDataText string.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class UIActionActionMetaData : QuickActionMetaData
	{
		public string __CommandDataText { get; set; }
		public string CommandData { get; set; }
	}
}
