/*
 * Combines general flex list settings with templates keyed by a string name.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class FlexListSettings
	{
		public FlexListGeneralSettings GeneralSettings { get; set; }
		public Dictionary<string, FlexControlTemplate> TemplatesConfigurations { get; set; }
	}
}
