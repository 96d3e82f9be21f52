/*
 * A quick action whose only added setting is a schedule id.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class ExportDataActionMetaData : QuickActionMetaData
	{
		public string ScheduleId { get; set; }
	}
}
