/*
 * Operators that a UnaryNode can carry in Op; the enum has twelve members.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public enum UnaryOp
		{
			BinaryComplement,
			BitwiseComplement,
			BooleanNegation,
			Complement,
			LOGIC_NOT,
			Minus,
			Neg,
			Negate,
			Negation,
			Not,
			OnesComplement,
			Plus
		}
	}
}
