/*
 * Checks expression evaluation, from arithmetic on literals that needs no context to functions
 * that read records through an admin session and connection. One test evaluates an expression
 * stored in a field of its own record, and another aggregates over child records. The test that
 * inserts a row deletes it in a finally block, so a failed assertion leaves nothing behind.
 */
using System;
using DataLayer;
using DataLayer.Expressions;
using SaaS.Tests.Admin;
using Xunit;

namespace SaaS.Tests.DataLayer
{
	public class ExpressionEvalTests
	{
		[Fact]
		public void ArithmeticFollowsOperatorPrecedence()
		{
			var status = new ExpressionStatus.Status();
			// Worked value: (1 + 2) * 3 - 4 / 2 = 9 - 2 = 7, so a wrong precedence or grouping
			// gives a different number.
			var parsed = ExpressionParser2.ParseExpression("$((1 + 2) * 3 - 4 / 2)", status);

			var value = ExpressionEval.GetNodeValue(parsed.Tree, new ExpressionEvalContext(null, null, null, null, null, null));

			// The result may come back wrapped in a DataValue or bare, so it is unwrapped before
			// being compared as a decimal.
			Assert.Equal(7m, System.Convert.ToDecimal(value is DataValue d ? d.GetValue() : value));
		}

		[Fact]
		public void EvalFieldEvaluatesTheStoredExpressionOnTheRecord()
		{
			var session = AdminSession.Admin();
			// A fresh RecId for each run: the Guid in N format, upper-cased, which is 32 hex
			// digits with no dashes.
			string id = Guid.NewGuid().ToString("N").ToUpperInvariant();
			using (var connection = AdminSession.Open(session))
			{
				// Symptom holds the expression text $(Subject), so evaluating that field should
				// read the same record's Subject.
				Exec(connection, "INSERT INTO Incident (RecId, Subject, Symptom) VALUES (@id, 'Printer jam', '$(Subject)')", id);
				try
				{
					var value = ExpressionFunctionImpl.EvalField(new object[] { "Incident#", id, "Symptom" }, new ExpressionEvalContext(null, null, null, null, session, connection));

					Assert.Equal("Printer jam", Convert.ToString(value is DataValue d ? d.GetValue() : value));
				}
				finally
				{
					Exec(connection, "DELETE FROM Incident WHERE RecId = @id", id);
				}
			}
		}

		[Fact]
		public void ForEachChildAndIsTrueForAllChildrenEvaluateTheExpressionOnEachChild()
		{
			var session = AdminSession.Admin();
			using (var connection = AdminSession.Open(session))
			{
				var ec = new ExpressionEvalContext(null, null, null, null, session, connection);
				const string change = "C34BE4CFA15C5B7C3A350B791A9F86DF";

				// From these results, the Change record with this id has child milestones with
				// Subjects Prepare and Upgrade, each above 10 PercentComplete and at least one at
				// or below 50.
				Assert.Equal("Prepare;Upgrade;", ExpressionFunctionImpl.ForEachChild(new object[] { "Change#", change, "ChangeMilestone#.Milestones", "Subject + \";\"", "Subject" }, ec));
				Assert.Equal(true, ExpressionFunctionImpl.IsTrueForAllChildren(new object[] { "Change#", change, "ChangeMilestone#.Milestones", "PercentComplete > 10" }, ec));
				Assert.Equal(false, ExpressionFunctionImpl.IsTrueForAllChildren(new object[] { "Change#", change, "ChangeMilestone#.Milestones", "PercentComplete > 50" }, ec));
			}
		}

		[Fact]
		public void AConverterGivesTheConvertedValueOfAnotherValueProvider()
		{
			var converter = new global::DataLayer.SimpleParser.Converter<int, string>(new global::DataLayer.SimpleParser.ConstantValue<int>(42), i => "#" + i);

			Assert.Equal("#42", converter.GetValue());
			// With ConstantValue's NullValue the converter gives null, not a string such as "#0".
			Assert.Null(new global::DataLayer.SimpleParser.Converter<int, string>(global::DataLayer.SimpleParser.ConstantValue<int>.NullValue, i => "#" + i).GetValue());
		}

		private static void Exec(Connection connection, string sql, string id)
		{
			var command = connection.CreateCommand();
			command.CommandText = sql;
			var parameter = command.CreateParameter();
			parameter.ParameterName = "@id";
			parameter.Value = id;
			command.Parameters.Add(parameter);
			command.ExecuteNonQuery();
		}
	}
}
