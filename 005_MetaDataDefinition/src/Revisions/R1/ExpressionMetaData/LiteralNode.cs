/*
 * Expression-tree node holding a constant Value of any type, with IsHex and IsVerbatimText flags
 * kept alongside it.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class LiteralNode : ExpressionNode, ILiteralNode
		{
			public object Value { get; set; }
			public bool IsHex { get; set; }
			public bool IsVerbatimText { get; set; }

			public LiteralNode()
			{
				Kind = NodeKind.Literal;
			}

			/// <summary>
			/// Formats Value with the invariant culture, so 1.5 gives "1.5" on every machine; a
			/// null Value gives an empty string.
			/// </summary>
			public override string ToString()
			{
				return System.Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
			}
		}
	}
}
