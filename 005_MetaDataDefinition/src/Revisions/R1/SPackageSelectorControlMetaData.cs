/*
 * A form control with two expressions, one for the owner and one for the package.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class SPackageSelectorControlMetaData : FormControlMetaData
	{
		public ExpressionMetaData OwnerExpression { get; set; }
		public ExpressionMetaData PackageExpression { get; set; }
	}
}
