/*
 * Request for choosing a link-field value. It holds the link and control field names, the master
 * record's id and DataModel values, the target table, search text, related field refs and the
 * select mode.
 */
using System.Collections.Generic;
using DataLayer;

namespace MetaDataDefinition.Revisions.R1
{
	public class LinkFieldSelectParams
	{
		public string linkFieldName { get; set; }
		public string controlFieldName { get; set; }
		public string masterObjectRecId { get; set; }
		public string tableRef { get; set; }
		public DataModel masterObjectValues { get; set; }
		public string searchValue { get; set; }
		public List<string> relatedTableFieldRefs { get; set; }
		public LinkFieldSelectMode linkFieldSelectMode { get; set; }
	}
}
