/*
 * Shelf settings for one table: a display name and an expression for a calculated title. Id
 * forwards to TableRef, the key named in the attribute, so setting either one changes both. Clone
 * is shallow, so the clone shares the title expression with its source.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	[MetaDataType("Frs_def_shelf_objects", "TableRef")]
	public class ShelfObjectMetadata : IMetaData, IShelfObjectMetadata
	{
		public string Id
		{
			get { return TableRef; }
			set { TableRef = value; }
		}
		public string DisplayName { get; set; }
		public string TableRef { get; set; }
		public ExpressionMetaData CalculatedTitleExpression { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		IExpressionMetaData IShelfObjectMetadata.CalculatedTitleExpression => CalculatedTitleExpression;

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
