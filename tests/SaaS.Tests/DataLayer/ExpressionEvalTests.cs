using DataLayer;
using Xunit;

namespace SaaS.Tests.DataLayer
{
	public class ExpressionEvalTests
	{
		[Fact]
		public void ArithmeticFollowsOperatorPrecedence()
		{
			var status = new ExpressionStatus.Status();
			var parsed = ExpressionParser2.ParseExpression("$((1 + 2) * 3 - 4 / 2)", status);

			var value = ExpressionEval.GetNodeValue(parsed.Tree, new ExpressionEvalContext(null, null, null, null, null, null));

			Assert.Equal(7m, System.Convert.ToDecimal(value is DataValue d ? d.GetValue() : value));
		}
	}
}
