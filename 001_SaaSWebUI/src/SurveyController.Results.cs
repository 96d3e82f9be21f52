/*
 * Collects a record's survey answers in two queries. The first finds the survey sessions linked to
 * the record, oldest first. The second reads every result row of those sessions, and the rows are
 * then sorted in memory by session order and by sequence number. The part of the object reference
 * before '#' is the category that sessions are matched on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.src
{
    public partial class SurveyController
    {
        private const string SurveySessionTable = "FRS_SurveySession";
        private const string SurveyResultsTable = "FRS_SurveyResults";

        /// <summary>
        /// The questions and answers of the survey responses sent for the record objectRecId of objectRef, in the order the
        /// responses came in and the questions were asked.
        /// </summary>
        public static List<SurveyResult> GetSurveyResults(string objectRef, string objectRecId, ISessionContext context)
        {
            // A null or empty type or record id throws an ArgumentException with a translated
            // message, before any query runs.
            if (string.IsNullOrEmpty(objectRef) || string.IsNullOrEmpty(objectRecId))
            {
                throw new ArgumentException(S._S("Survey results need the object type and its record id."));
            }

            // For example, "Incident#" gives "Incident". A reference without '#' is used whole.
            var category = objectRef.Split('#')[0];
            using (var connection = new Connection(context))
            {
                List<string> sessions;
                using (var query = new Query() { Connection = connection })
                {
                    query.AddFields("RecId");
                    query.AddTable(SurveySessionTable);
                    query.AddWhere(r => r.tf["ParentLink_RecID"] == objectRecId);
                    query.AddWhere(r => r.tf["ParentLink_Category"] == category);
                    query.AddOrderBy(r => r.tf["CreatedDateTime"]);
                    // The positions of the ids in this list record the session order, which the
                    // second query's sort uses.
                    sessions = query.Select(r => r.tf["RecId"].FetchString()).ToList();
                }

                // With no sessions, the result is empty and the second query is not run.
                if (sessions.Count == 0)
                {
                    return new List<SurveyResult>();
                }

                using (var query = new Query() { Connection = connection })
                {
                    query.AddFields("SurveySessionLink_RecID", "Question", "Answer", "SequenceNum");
                    query.AddTable(SurveyResultsTable);
                    query.AddWhere(r => r.tf["SurveySessionLink_RecID"].In(sessions));
                    // The sort runs in memory, after ToList, on each row's session position from
                    // IndexOf and then on SequenceNum, where a missing number counts as 0.
                    // Sessions [A, B] with rows B/1, A/2, A/1 come out as A/1, A/2, B/1.
                    return query
                        .Select(r => new { Session = sessions.IndexOf(r.tf["SurveySessionLink_RecID"].FetchString()), Sequence = r.tf["SequenceNum"].FetchInt() ?? 0,
                            Result = new SurveyResult { Question = r.tf["Question"].FetchString(), Answer = r.tf["Answer"].FetchString() } })
                        .ToList()
                        .OrderBy(x => x.Session).ThenBy(x => x.Sequence)
                        .Select(x => x.Result)
                        .ToList();
                }
            }
        }
    }
}
