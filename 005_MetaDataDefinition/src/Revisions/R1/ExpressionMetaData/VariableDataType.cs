/*
 * String constants that name the data types a variable can take. Because they are const, callers
 * compile the values in, so a change needs those callers rebuilt.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public static class VariableDataType
		{
			public const string Text = "Text";
			public const string Number = "Number";
			public const string Boolean = "Boolean";
			public const string DateTime = "DateTime";
			public const string DataForm = "DataForm";
			public const string Service = "Service";
			public const string Category = "Category";
			public const string SLAItem = "SLAItem";
		}
	}
}
