/*
 * Saves two risk questions with weighted answers through RiskCalcController.saveQuestions and
 * checks that the response returns them with their points and weights, along with the three risk
 * levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.Tests.DataLayer;
using SaaS.WebUI.RiskCalculator;
using Xunit;

namespace SaaS.Tests.Reports
{
	public class RiskCalculatorTests
	{
		[Fact]
		public void SavedQuestionsComeBackWithTheirWeightedAnswersAndTheRiskLevels()
		{
			var session = new SeedSession("Admin", "Admin");
			// Eight hex digits are added to each question text, so Single still finds this run's
			// question when earlier runs left questions with the same wording.
			string run = Guid.NewGuid().ToString("N").Substring(0, 8);
			var questions = new List<RiskQuestion>
			{
				new RiskQuestion { QuestionText = "Outage needed? " + run, Points = 10, Answers = new List<RiskAnswers> { new RiskAnswers { AnswerText = "Yes", Weights = 5 }, new RiskAnswers { AnswerText = "No", Weights = 0, isDefault = true } } },
				new RiskQuestion { QuestionText = "Tested? " + run, Points = 5, Answers = new List<RiskAnswers> { new RiskAnswers { AnswerText = "No", Weights = 3 } } }
			};

			// Passes the risk levels just read from GetRiskLevels unchanged, and empty arrays for
			// the two remaining arguments.
			var response = RiskCalcController.saveQuestions(questions, RiskCalcController.GetRiskLevels(session), new string[0], new string[0], session);

			// The response's message becomes the failure text when status is false.
			Assert.True(response.status, response.message);
			var outage = response.questions.Single(q => q.QuestionText == "Outage needed? " + run);
			Assert.Equal(10, outage.Points);
			// The weights are sorted before the comparison, so the order in which answers come
			// back does not matter; the question's answers weigh 5 and 0.
			Assert.Equal(new short[] { 0, 5 }, outage.Answers.Select(a => a.Weights).OrderBy(w => w).ToArray());
			Assert.Contains(response.questions, q => q.QuestionText == "Tested? " + run);
			// The three level names are compared in alphabetical order, not in stored order.
			Assert.Equal(new[] { "High", "Low", "Medium" }, response.RiskLevels.Select(l => l.RiskLevelText).OrderBy(t => t).ToArray());
		}
	}
}
