/*
 * An HTTP header name paired with the expression that yields its value.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class WebRequestHeader
	{
		public string Name { get; set; }
		public ExpressionMetaData Expression { get; set; }
	}
}
