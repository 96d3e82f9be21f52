/*
 * Names the link table of a Rel2 relationship, its data and constraints tables, and the fields
 * holding the up and down names.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class Rel2LinkTable
	{
		public string LinkTableName { get; set; }
		public string LinkDataTableRef { get; set; }
		public string LinkConstraintsTableRef { get; set; }
		public string LinkDataUpNameField { get; set; }
		public string LinkDataDownNameField { get; set; }
	}
}
