/*
 * Short view of a Gantt chart: id, name, table and last change time; GanttChartMetaData maps Name
 * to GanttChartName.
 */
using System;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataInterface]
	public interface IGanttChartMetaDataBrief : IReadOnlyMetaDataBrief
	{
		string Id { get; }
		string Name { get; }
		string TableRef { get; }
		DateTime LastModified { get; }
	}
}
