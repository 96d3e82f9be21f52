/*
 * Holds a date format string and a time format string.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class DateTimeFieldFormat
	{
		public string DateFormat { get; set; }
		public string TimeFormat { get; set; }
	}
}
