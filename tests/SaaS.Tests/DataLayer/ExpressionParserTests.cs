using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using Xunit;

namespace SaaS.Tests.DataLayer
{
	public class ExpressionParserTests
	{
		[Fact]
		public void MultiplicationBindsTighterThanAddition()
		{
			var status = new ExpressionStatus.Status();

			var parsed = ExpressionParser2.ParseExpression("$(1 + 2 * 3)", status);

			Assert.True(status.Ok(), string.Join("; ", status.Errors));
			var sum = Assert.IsType<ExpressionMetaData.BinaryNode>(parsed.Tree);
			Assert.Equal(ExpressionMetaData.BinaryOp.Plus, sum.Op);
			Assert.Equal(1m, System.Convert.ToDecimal(((ExpressionMetaData.LiteralNode)sum.Left).Value));
			var product = Assert.IsType<ExpressionMetaData.BinaryNode>(sum.Right);
			Assert.Equal(ExpressionMetaData.BinaryOp.Multiply, product.Op);
			Assert.True(parsed.IsFullExpression);
		}

		[Fact]
		public void MissingRightParenthesisIsAParseError()
		{
			var status = new ExpressionStatus.Status();

			var parsed = ExpressionParser2.ParseExpression("$(1 + (2 * 3)", status);

			Assert.False(status.Ok());
			Assert.Null(parsed.Tree);
			Assert.Contains(status.Errors, e => e.Contains("right parenthes"));
		}

		[Fact]
		public void PlainValuesAreLiteralsOfTheFieldType()
		{
			var status = new ExpressionStatus.Status();

			var parsed = ExpressionParser2.ParseExpression("Yes", "boolean", status);

			Assert.True(status.Ok());
			Assert.Equal(true, Assert.IsType<ExpressionMetaData.LiteralNode>(parsed.Tree).Value);
			Assert.False(parsed.IsFullExpression);
		}
	}
}
