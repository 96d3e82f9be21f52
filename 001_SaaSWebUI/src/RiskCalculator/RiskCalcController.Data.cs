/*
 * Reads and writes the risk calculator's records through DataLayer queries. Each reader opens and
 * disposes its own Connection, while the localized update runs on the connection its caller
 * passes. Answers are read per question and question-answer links per object, and the risk sum,
 * level and total score are read from the object's CHANGE_TABLE record into an RCResponse that the
 * caller supplies. Null columns become zero, false or DateTime.MinValue instead of throwing when
 * they are converted.
 */
using System;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.RiskCalculator
{
    public partial class RiskCalcController
    {
        /// <summary>
        /// Uses the caller's connection rather than opening its own, so the write takes place
        /// within the caller's work on that connection.
        /// </summary>
        private static void UpdateLocalizedValue(ISessionContext context, string recId, string tableRef, string fieldName, string value, IConnection connection)
        {
            // Without a RecId there is no row to match, and text in the default language pack is
            // not written through this path, so both cases return before any update is built.
            if (string.IsNullOrEmpty(recId) || context.IsDefaultLanguagePack())
            {
                return;
            }

            // the text typed in another language pack goes to that pack's column of the record (Field_<pack>)
            var update = new ObjectUpdate(context) { Connection = connection };
            ObjectTable table = update.AddTable(tableRef);
            update.SetValue(DataLayer.Localization.LocalizationUtils.GetLocalizedColumnName(fieldName, context.LanguagePack()), value);
            // Limits the update to the single row with this RecId; without the filter, the column
            // would be set on every row of the table.
            update.AddWhere(r => r.of[table, "RecId"] == recId);
            update.Execute();
        }

        /// <summary>
        /// Lists every answer whose Question_Valid references the question, in the order the query
        /// returns them, and stamps each answer with that question's RecId.
        /// </summary>
        private static List<RiskAnswers> getQuestionAnswers(string questionRecId, ISessionContext context)
        {
            var answers = new List<RiskAnswers>();
            using (var conn = new Connection(context))
            {
                var q = new ObjectQuery(context) { Connection = conn };
                ObjectTable t = q.AddTable(RISK_ANSWER_TABLE);
                q.AddFields(t.TableKey, "RecId", "LastModDateTime", "AnswerText", "Weight", "IsDefault", "Question_Valid");
                q.AddWhere(r => r.of[t, "Question_Valid"] == questionRecId);
                foreach (Record r in q)
                {
                    // A null Weight becomes 0, a null LastModDateTime becomes DateTime.MinValue,
                    // and IsDefault is true only when it is present and converts to true. For
                    // example, a stored weight of 5 becomes (short)5, and a weight outside the
                    // short range throws OverflowException from Convert.ToInt16.
                    answers.Add(new RiskAnswers
                    {
                        RecId = r.of[t, "RecId"].GetString(),
                        Question_RecId = questionRecId,
                        AnswerText = r.of[t, "AnswerText"].GetString(),
                        LastModDateTime = r.of[t, "LastModDateTime"].IsNull() ? DateTime.MinValue : (DateTime)r.of[t, "LastModDateTime"].GetValue(),
                        Weights = r.of[t, "Weight"].IsNull() ? (short)0 : Convert.ToInt16(r.of[t, "Weight"].GetValue()),
                        isDefault = !r.of[t, "IsDefault"].IsNull() && Convert.ToBoolean(r.of[t, "IsDefault"].GetValue())
                    });
                }
            }
            return answers;
        }

        /// <summary>
        /// Lists the question-answer links stored for an object: each row's RecId, together with
        /// the RecIds of its question and its answer.
        /// </summary>
        private static List<QuestionAnswers> GetObjectRiskQA(string objectRecId, ISessionContext context)
        {
            var result = new List<QuestionAnswers>();
            using (var conn = new Connection(context))
            {
                var q = new ObjectQuery(context) { Connection = conn };
                ObjectTable t = q.AddTable(RISK_QUESTIONANSWER_TABLE);
                q.AddFields(t.TableKey, "RecId", "QuestionId_Valid", "Answer_Valid");
                // Matches on Object_Valid, so an object with no saved answers yields an empty
                // list.
                q.AddWhere(r => r.of[t, "Object_Valid"] == objectRecId);
                foreach (Record r in q)
                {
                    result.Add(new QuestionAnswers
                    {
                        RecId = r.of[t, "RecId"].GetString(),
                        QuestionRecId = r.of[t, "QuestionId_Valid"].GetString(),
                        AnswerRecId = r.of[t, "Answer_Valid"].GetString()
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Fills the risk fields of the response the caller passes in, rather than returning a
        /// value.
        /// </summary>
        private static void GetObjectRiskSumandLevel(string objectRecId, ISessionContext context, RCResponse response)
        {
            using (var conn = new Connection(context))
            {
                // Top = 1 reads at most one row; when no record matches, the response keeps the
                // values it already had.
                var q = new ObjectQuery(context) { Connection = conn, Top = 1 };
                ObjectTable t = q.AddTable(CHANGE_TABLE);
                q.AddFields(t.TableKey, "RiskSum", "RiskLevel", "RiskTotalScore");
                q.AddWhere(r => r.of[t, "RecId"] == objectRecId);
                foreach (Record r in q)
                {
                    // A null RiskSum or RiskTotalScore becomes 0, while RiskLevel is passed on
                    // exactly as GetString returns it.
                    response.riskSum = r.of[t, "RiskSum"].IsNull() ? 0m : Convert.ToDecimal(r.of[t, "RiskSum"].GetValue());
                    response.objectRiskLevel = r.of[t, "RiskLevel"].GetString();
                    response.riskTotalScore = r.of[t, "RiskTotalScore"].IsNull() ? 0 : Convert.ToInt32(r.of[t, "RiskTotalScore"].GetValue());
                }
            }
        }
    }
}
