/*
 * Three flags, NewWindow, SelectorMenu and SelectorMenuOther, all false by default.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class SelectorOptions
	{
		public bool NewWindow { get; set; }
		public bool SelectorMenu { get; set; }
		public bool SelectorMenuOther { get; set; }
	}
}
