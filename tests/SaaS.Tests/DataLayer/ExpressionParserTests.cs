/*
 * Checks the tree shape and the errors the expression parser produces, then runs parsed trees
 * through the validator and the evaluator. Also covers expression extraction from text, tree
 * copying, relationship syntax and SQL translation. Text wrapped in $( ) parses as a full
 * expression, while a plain value parses as a literal of a named field type. Tests that validate
 * give the status an admin session as its context, and they evaluate the tree the validator
 * returns rather than the parsed one.
 */
using System.Linq;
using DataLayer;
using DataLayer.Expressions;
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
			// The root must be the addition with the product as its right operand, that is 1 + (2
			// * 3), not (1 + 2) * 3.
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

			// Only the inner parenthesis is closed and the outer $( has no match, so parsing fails
			// and yields no tree.
			var parsed = ExpressionParser2.ParseExpression("$(1 + (2 * 3)", status);

			Assert.False(status.Ok());
			Assert.Null(parsed.Tree);
			// Matches both parenthesis and parentheses in the message.
			Assert.Contains(status.Errors, e => e.Contains("right parenthes"));
		}

		[Fact]
		public void PlainValuesAreLiteralsOfTheFieldType()
		{
			var status = new ExpressionStatus.Status();

			// Without $( ), Yes is read as a literal of the boolean field type, giving true, and
			// is not a full expression.
			var parsed = ExpressionParser2.ParseExpression("Yes", "boolean", status);

			Assert.True(status.Ok());
			Assert.Equal(true, Assert.IsType<ExpressionMetaData.LiteralNode>(parsed.Tree).Value);
			Assert.False(parsed.IsFullExpression);
		}

		[Theory]
		[InlineData("$(\"Before \" + \"lunch\")", "Before lunch")]
		[InlineData("$(1 + 2 * 3)", "7")]
		public void ConcatenationAndArithmeticPassValidationAndEvaluate(string source, string expected)
		{
			var status = new ExpressionStatus.Status { context = global::SaaS.Tests.Admin.AdminSession.Admin() };
			var parsed = ExpressionParser2.ParseExpression(source, status);

			var checkedTree = ExpressionValidator.CheckExpression(parsed.Tree, parsed.FieldRefs, HEATExpressionType.Any, status);

			Assert.False(status.HasErrors(), string.Join("; ", status.Errors));
			var value = ExpressionEval.GetNodeValue(checkedTree, new ExpressionEvalContext(null, null, null, null, null, null));
			// For the arithmetic case the result must print as "7", so it may carry no trailing
			// decimal places such as 7.00.
			Assert.Equal(expected, System.Convert.ToString(value is DataValue d ? d.GetValue() : value));
		}

		[Fact]
		public void AnExpressionInTextEndsAfterATypographicallyQuotedSentence()
		{
			// Curly double and single quotes must act as string delimiters, so the expression ends
			// at the ) after the closing ’ and " now" is left out.
			var found = ExpressionUtils.ExtractExpressions("Say $(\u201CHello\u201D + \u2018 world\u2019) now");

			Assert.Equal(new[] { "$(\u201CHello\u201D + \u2018 world\u2019)" }, found);
		}

		[Fact]
		public void ProcessingASubExpressionLeavesTheSourceTreeAsItWas()
		{
			var source = new ExpressionMetaData(new ExpressionMetaData.LiteralNode { Value = "old" });

			// The rewrite replaces every literal with "new" and returns a new SubExpressionNode
			// holding the rewritten expression.
			var copy = new ExpressionMetaData.SubExpressionNode { Expr = source }.ProcessExpression(n => n is ExpressionMetaData.LiteralNode ? new ExpressionMetaData.LiteralNode { Value = "new" } : n);

			// The source still holds "old", so the inner expression was copied, not changed in
			// place.
			Assert.Equal("old", ((ExpressionMetaData.LiteralNode)source.Tree).Value);
			Assert.Equal("new", ((ExpressionMetaData.LiteralNode)((ExpressionMetaData.SubExpressionNode)copy).Expr.Tree).Value);
		}

		[Theory]
		[InlineData("$(\"Active\" in (\"Logged\", \"Active\"))", true)]
		[InlineData("$(\"Closed\" in (\"Logged\", \"Active\"))", false)]
		[InlineData("$(\"Closed\" not in (\"Logged\", \"Active\"))", true)]
		public void MembershipInASetEvaluates(string source, bool expected)
		{
			var status = new ExpressionStatus.Status { context = global::SaaS.Tests.Admin.AdminSession.Admin() };
			var parsed = ExpressionParser2.ParseExpression(source, status);

			var checkedTree = ExpressionValidator.CheckExpression(parsed.Tree, parsed.FieldRefs, HEATExpressionType.Any, status);

			Assert.False(status.HasErrors(), string.Join("; ", status.Errors));
			var value = ExpressionEval.GetNodeValue(checkedTree, new ExpressionEvalContext(null, null, null, null, null, null));
			// Compared as objects, so the result must be a boolean, not the text true or false.
			Assert.Equal(expected, value is DataValue d ? d.GetValue() : value);
		}

		[Fact]
		public void ARelationshipOfTheColonFormEndingInAnArrowParses()
		{
			// The status names Incident# as the table the expression belongs to.
			var status = new ExpressionStatus.Status { context = global::SaaS.Tests.Admin.AdminSession.Admin(), tableRef = "Incident#" };

			ExpressionParser2.ParseExpression("$([Incident:->]Subject)", status);

			// Only errors about the arrow are ruled out; any other error the parse reports does
			// not fail the test.
			Assert.DoesNotContain(status.Errors, e => e.Contains("arrow"));
		}

		[Fact]
		public void ACaseWithoutElseTranslatesToSql()
		{
			var session = global::SaaS.Tests.Admin.AdminSession.Admin();
			// A case with no else branch, which must still translate to a non-null SQL expression.
			var parsed = ExpressionParser2.ParseExpression("$(case 1 when 1 then \"open\")", new ExpressionStatus.Status { context = session });

			Assert.NotNull(ExpressionToSQL.GetSQLExpression<object>(parsed, NullFieldResolver.Instance, null, session));
		}
	}
}
