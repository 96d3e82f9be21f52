/*
 * Data control for a linked field, adding link field and grid names plus condition and
 * search-condition expressions.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class FormLinkFieldControlMetaData : FormDataControlMetaData, IFormLinkFieldControlMetaData
	{
		public string LinkFieldRef { get; set; }
		public string LinkGridName { get; set; }
		public ExpressionMetaData ConditionExpression { get; set; }
		public ExpressionMetaData SearchCondition { get; set; }
	}
}
