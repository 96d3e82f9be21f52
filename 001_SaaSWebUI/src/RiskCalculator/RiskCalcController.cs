/*
 * Maintains a risk questionnaire: it saves question and answer definitions and the point ranges of
 * risk levels, reads them back, deletes questions and answers, and records which answers an object
 * received along with its risk totals. saveQuestions queues inserts or updates for every question
 * and answer, plus risk level updates, in one ObjectTransaction and runs them with
 * ObjectSave.ExecuteAndCommit. It then writes the question and answer texts on a separate
 * connection, runs the deletions in their own transactions, and reloads everything through
 * GetRiskQuestions. The readers turn a left join of questions and answers into a nested list by
 * grouping consecutive rows that share a question RecId. UpdateObjectRisk replaces an object's
 * question-answer rows, updates its Change# record and returns the view that
 * GetObjectRiskQuestions builds.
 */
using DataLayer;
using static DataLayer.BulkInsert;
using DataLayer.MappedConnection;
using DataLayer.Queries;
using DataLayer.Security;
using DataLayer.Tokens;
using LocalizationManager.TranslationTable;
using MetaDataDefinition;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using SaaS.Tools;
using SaaS.WebUI.Action;
using SaaS.WebUI.Extensions;
using ServiceManager.CentralConfig.Contract.Entities.Config;
using Storage;
using System;
using System.Collections.Generic;
using System.Data;
using static DataLayer.QuerySyntax;

namespace SaaS.WebUI.RiskCalculator
{ 
    public partial class RiskCalcController
    {     

        /// <summary>
        /// Table names with the trailing # are what ObjectTransaction and ObjectQuery receive here;
        /// the default-language branch of GetRiskQuestions names the same tables without it through
        /// the plain Query class.
        /// </summary>
        public static string RISK_QUESTION_TABLE = "FRS_RiskQuestion#";
        public static string RISK_ANSWER_TABLE = "FRS_RiskAnswer#";       
        public static string RISK_QUESTIONANSWER_TABLE = "FRS_RiskQuestionAnswer#";
        public static string CHANGE_TABLE = "Change#";
        public static string RISKLEVL_TABLE = "RiskLevel#";

        /// <summary>
        /// Returns the reloaded questions and risk levels on success, or status false with a
        /// message on failure; any exception is turned into a failed response instead of being
        /// thrown to the caller.
        /// </summary>
        public static RCResponse saveQuestions(List<RiskQuestion> questions, List<RiskLevel> rlList, string[] deletedQuestions, string[] deletedAnswers, ISessionContext context)
        {
            ExecuteAction execAction = new ExecuteAction();
            SaveResponseErrors err = new SaveResponseErrors();            
            try
            {
                using (ObjectTransaction tran = new ObjectTransaction(context))
                {    
                    foreach (RiskQuestion q in questions)
                    {
                        // A null RecId marks a question that was never saved; saveNewQuestion
                        // writes a fresh RecId into q itself, and UpdateLocalizationData later
                        // relies on that to key the text of new questions.
                        if (q.RecId == null)
                        {
                            saveNewQuestion(q, context, execAction, err, tran);
                        }
                        else
                        {
                            // Existing questions get only Points and audit fields through the
                            // transaction; their text is written afterwards by
                            // UpdateLocalizationData.
                            updateQuestionWithoutTextField(q, context, execAction, err, tran);
                        }
                    }

                    // Risk level ranges are queued in the same transaction, so the single
                    // ExecuteAndCommit call below runs them together with the question and answer
                    // changes.
                    updateRiskLevels(rlList, context, tran, err);

                    ObjectSave.ExecuteAndCommit(tran, err, execAction);
                    if (!err.HasErrors())
                    {
                        //since the localized texts are stored in a different table, we will need to update them directly.
                        UpdateLocalizationData(questions, context);
                    }
                    else
                    {
                        // Returning here skips both the localized text update and the deletions
                        // whenever the save reported errors.
                        return new RCResponse
                        {
                            status = false,
                            message = S._S("Error Saving Risk Question Answers") + err.GetMessageText()
                        };
                    }
                }

                // Deletions run only after the save transaction has been disposed, and each runs
                // in its own transaction; a failure there throws, so the catch below reports
                // failure even though ExecuteAndCommit has already run for the saves.
                deleteRiskQuestion(deletedQuestions, context);
                deleteRiskAnswer(deletedAnswers, context);

                // Reloading gives the caller the RecIds assigned to new questions and answers,
                // along with the stored state.
                return GetRiskQuestions(context);
            }
            catch (Exception e)
            {
                return new RCResponse
                {
                    status = false,
                    message = e.ToString() 
                };                                                                        
            }                        
        }

        private static void UpdateLocalizationData(IEnumerable<RiskQuestion> questions, ISessionContext context)
        {
            //we have to update the localization table directly, since the data is not saved as it normally would with an object.
            //we have to use a single connection with a transaction as the SaveLocalization function will only update the table if the language is the default language(contained in the session).
            using (Connection conn = new Connection(context))           //connection to deal with transactions
            using (ITransaction tran = conn.StartTransaction())
            {
                // Texts are written for every question and answer in the request, new or existing,
                // all on the one connection opened above.
                foreach (RiskQuestion q in questions)
                {
                    UpdateLocalizedValue(context, q.RecId, RISK_QUESTION_TABLE, "QuestionText", q.QuestionText, conn);
                    // Every question needs a non-null Answers list; a null list would throw here,
                    // just as it would earlier in saveAnswers.
                    foreach (RiskAnswers ra in q.Answers)
                    {
                        UpdateLocalizedValue(context, ra.RecId, RISK_ANSWER_TABLE, "AnswerText", ra.AnswerText, conn);
                    }
                }
                // Commit is called once, after every text has been written.
                tran.Commit();
            }
        }

        /// <summary>
        /// Assigns a new RecId from ODB.NewGuid using the application ID and stores it on q, so
        /// callers see it. It queues the insert with creation and last-modified audit fields both
        /// set to the current login and UTC time, then queues the question's answers.
        /// </summary>
        public static void saveNewQuestion(RiskQuestion q, ISessionContext context, ExecuteAction executeAction, SaveResponseErrors errors, ObjectTransaction tran)
        {
            try
            {
                q.RecId = ODB.NewGuid(context.ApplicationID());
                var nameValues = new Dictionary<string, object>
                {
                    { "RecId", q.RecId },
                    { "QuestionText", q.QuestionText},
                    { "Points", q.Points },
                    { "CreatedDateTime", DateTime.UtcNow },
                    { "CreatedBy", context.LoginID() },
                    { "LastModBy", context.LoginID() },
                    { "LastModDateTime", DateTime.UtcNow } 
                };

                tran.AddInsert(true, RISK_QUESTION_TABLE, q.RecId, nameValues, errors);
                
                // The RecId assigned above is passed on so that each new answer's Question_Valid
                // points at this question.
                saveAnswers(q.Answers, context, q.RecId, q.QuestionText, tran, errors, executeAction);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sends each answer to addNewAnswer or updateRiskAnswerWithoutTextField according to
        /// whether its RecId is null; an empty list queues nothing.
        /// </summary>
        private static void saveAnswers(List<RiskAnswers> answers, ISessionContext context, string qRecId, string qText, ObjectTransaction tran, SaveResponseErrors errors, ExecuteAction executeAction)
        {
            try
            {
                foreach (RiskAnswers a in answers)
                {
                    if (a.RecId == null) //all weights are considered new when the qtn is new
                    {
                        addNewAnswer(a, context, qRecId, qText, tran, errors, executeAction);
                    }
                    else
                    {
                        // An existing answer gets only IsDefault, Weight and audit fields; its
                        // text is saved later by UpdateLocalizationData.
                        updateRiskAnswerWithoutTextField(a, context, qRecId, tran, errors);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// Gives the answer a new RecId, stored on a so that the localization step can find it, and
        /// queues an insert. The insert links the answer to its question through Question_Valid and
        /// also copies the question text onto the answer row.
        /// </summary>
        public static void addNewAnswer(RiskAnswers a, ISessionContext context, string qRecId, string qText, ObjectTransaction tran, SaveResponseErrors errors, ExecuteAction executeAction)
        {
            a.RecId = ODB.NewGuid(context.ApplicationID());
            var nameValues = new Dictionary<string, object>
            {
                { "Question_Valid", qRecId },
                { "QuestionText", qText},
                { "CreatedDateTime", DateTime.UtcNow },
                { "CreatedBy", context.LoginID() },
                { "LastModBy", context.LoginID() },
                { "LastModDateTime", DateTime.UtcNow },
                {"IsDefault", a.isDefault },
                {"RecId", a.RecId },
                {"AnswerText", a.AnswerText },
                {"Weight" , a.Weights }
            };
            tran.AddInsert(true, RISK_ANSWER_TABLE, a.RecId, nameValues, errors);
        }


        /// <summary>
        /// Updates only Points and the audit fields of an existing question, then queues its
        /// answers. QuestionText is deliberately absent from the update, because the text goes
        /// through the localization table.
        /// </summary>
        private static void updateQuestionWithoutTextField(RiskQuestion q, ISessionContext context, ExecuteAction executeAction, SaveResponseErrors errors, ObjectTransaction tran)
        {
            var nameValues = new Dictionary<string, object>
                {
                    { "LastModBy" , context.LoginID() },
                    { "LastModDateTime", DateTime.UtcNow },
                    { "Points", q.Points }
                };

            tran.AddUpdate(RISK_QUESTION_TABLE, q.RecId, nameValues, errors);

            saveAnswers(q.Answers, context, q.RecId, q.QuestionText, tran, errors, executeAction);
        }       


        /// <summary>
        /// Queues an update of IsDefault, Weight and audit fields only; AnswerText is left to
        /// UpdateLocalizationData.
        /// </summary>
        private static void updateRiskAnswerWithoutTextField(RiskAnswers ans, ISessionContext context, string qRecId, ObjectTransaction tran, SaveResponseErrors errors)
        {
            try            
            {                
                var nameValues = new Dictionary<string, object>
                {
                    { "LastModBy" , context.LoginID() },
                    { "LastModDateTime", DateTime.UtcNow },
                    {"IsDefault", ans.isDefault },
                    {"Weight", ans.Weights }
                };

                tran.AddUpdate(RISK_ANSWER_TABLE, ans.RecId, nameValues, errors);
                
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Both branches build the same result: questions left-joined to their answers, ordered by
        /// question creation time and then RecId. Rows are folded into one RiskQuestion per run of
        /// equal RecIds. For example, the rows (Q1,A1), (Q1,A2), (Q2,no answer) give Q1 with two
        /// answers and Q2 with an empty Answers list.
        /// </summary>
        public static RCResponse GetRiskQuestions(ISessionContext context)
        {
            RCResponse resp = new RCResponse();

            try
            {
                // Outside the default language pack the ObjectQuery path over the # tables is
                // used; the default pack queries the base tables directly with the aliases rq and
                // ra.
                if (!context.IsDefaultLanguagePack())
                {
                    var q = new ObjectQuery(context);
                    var rqt = q.AddTable(RISK_QUESTION_TABLE);
                    q.AddFields(rqt.TableKey, "RecId", "LastModDateTime", "QuestionText", "Points");
                    q.AddJoin("FRS_RiskAnswer", RISK_ANSWER_TABLE, rqt, MetaDataDefinition.QueryJoinKind.Left, (r) => r[rqt, "RecId"] == r["FRS_RiskAnswer", "Question_Valid"]);
                    q.AddFields("FRS_RiskAnswer", "RecId", "LastModDateTime","AnswerText", "Weight", "IsDefault");
                    // The ordering keeps all rows of one question next to each other, which the
                    // grouping loop below depends on; RecId breaks ties between questions created
                    // at the same time.
                    q.AddOrderBy((r) => r[rqt, "CreatedDateTime"]);
                    q.AddOrderBy((r) => r[rqt, "RecId"]);

                    List<RiskQuestion> qList = new List<RiskQuestion>();
                    using (IConnection conn = (q.Connection = new DataLayer.Connection(context)))
                    {
                        RiskQuestion currentQ = null;
                        // Starting from an empty id makes the first row always open a new
                        // question, assuming RecId is never empty.
                        string currentId = "";

                        foreach (Record r in q)
                        {
                            string recId = (string)r.of[rqt, "RecId"];
                            if (currentId != recId)
                            {
                                currentQ = new RiskQuestion();
                                qList.Add(currentQ);
                            }
                            currentId = recId;
                            // The question fields are reassigned on every joined row of the same
                            // question; those rows carry identical question values, so the result
                            // does not change.
                            currentQ.RecId = recId;
                            currentQ.QuestionText = (string)r.of[rqt, "QuestionText"];
                            currentQ.Points = (int)r.of[rqt, "Points"];
                            currentQ.LastModDateTime = (DateTime)r.of[rqt, "LastModDateTime"];
                            if (currentQ.Answers == null)
                            {
                                currentQ.Answers = new List<RiskAnswers>();
                            }
                            // A null answer RecId means the left join found no answer, so the
                            // question is kept with an empty Answers list.
                            if (!((DataValue)r.of["FRS_RiskAnswer", "RecId"]).IsNull())
                            {
                                currentQ.Answers.Add
                                    (
                                    new RiskAnswers
                                    {
                                        RecId = (string)r.of["FRS_RiskAnswer", "RecId"],
                                        AnswerText = (string)r.of["FRS_RiskAnswer", "AnswerText"],
                                        Weights = (short)r.of["FRS_RiskAnswer", "Weight"],
                                        LastModDateTime = (DateTime)r.of["FRS_RiskAnswer", "LastModDateTime"],
                                        isDefault = (bool)r.of["FRS_RiskAnswer", "IsDefault"],
                                        Question_RecId = recId
                                    }
                                    );
                            }
                        }

                        // GetRiskLevels opens a second connection of its own while this one is
                        // still open.
                        return new RCResponse
                        {
                            status = true,
                            questions = qList,
                            RiskLevels = GetRiskLevels(context)                            
                        };
                    }
                }
                else
                {
                    Query q1 = new Query();
                    q1.AddTable(new Table(name: "FRS_RiskQuestion", alias: "rq"));
                    q1.AddFields("rq.RecId", "rq.LastModDateTime","rq.QuestionText", "rq.Points");
                    q1.AddJoin("rq", new Table(name: "FRS_RiskAnswer", alias: "ra"), QueryJoinKind.Left, (r) => r.tf["rq.RecId"] == r.tf["ra.Question_Valid"]);
                    q1.AddFields("ra.RecId", "ra.LastModDateTime", "ra.AnswerText", "ra.Weight", "ra.IsDefault");                    
                    q1.AddOrderBy((r) => r.tf["rq.CreatedDateTime"]);
                    q1.AddOrderBy((r) => r.tf["rq.RecId"]);

                    List<RiskQuestion> qList = new List<RiskQuestion>();
                    using (IConnection conn = (q1.Connection = new DataLayer.Connection(context)))
                    {
                        RiskQuestion currentQ = null;
                        string currentId = "";

                        foreach (Record r in q1)
                        {
                            string recId = (string)r.tf["rq.RecId"];
                            if (currentId != recId)
                            {
                                currentQ = new RiskQuestion();
                                qList.Add(currentQ);
                            }
                            currentId = recId;
                            currentQ.RecId = recId;
                            currentQ.QuestionText = (string)r.tf["rq.QuestionText"];
                            // FetchInt().GetValueOrDefault() turns a null Points value into 0.
                            currentQ.Points = r.tf["rq.Points"].FetchInt().GetValueOrDefault();
                            currentQ.LastModDateTime = (DateTime)r.tf["rq.LastModDateTime"];
                            if (currentQ.Answers == null)
                            {
                                currentQ.Answers = new List<RiskAnswers>();
                            }
                            if (!r.tf["ra.RecId"].IsNull())
                            {
                                currentQ.Answers.Add
                                        (
                                        new RiskAnswers
                                        {
                                            RecId = (string)r.tf["ra.RecId"],
                                            AnswerText = (string)r.tf["ra.AnswerText"],
                                            Weights = (short)r.tf["ra.Weight"],
                                            LastModDateTime = (DateTime)r.tf["ra.LastModDateTime"],
                                            isDefault = (bool)r.tf["ra.IsDefault"],
                                            Question_RecId = recId
                                        }
                                        );
                            }
                        }

                        return new RCResponse
                        {
                            status = true,
                            questions = qList,                            
                            RiskLevels = GetRiskLevels(context),                            
                        };
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in either branch, including one in GetRiskLevels, ends up here as
                // status false with the full exception text.
                resp.status = false;
                resp.message = e.ToString();
            }
            return resp;
        }        

        /// <summary>
        /// Queues each listed question for deletion, together with every answer that
        /// getQuestionAnswers returns for it, then executes and commits one transaction. Every
        /// error, including the one raised for reported save errors, leaves as a SaaSException with
        /// a localized prefix. An empty array executes a transaction with nothing queued.
        /// </summary>
        public static void deleteRiskQuestion(string[] deletedQuestions, ISessionContext context)
        {
            try
            {                
                SaveResponseErrors err = new SaveResponseErrors();
                ExecuteAction exec = new ExecuteAction();
                SaveAndActionResponse resp = new SaveAndActionResponse();


                using (ObjectTransaction tran = new ObjectTransaction(context))
                {
                    foreach (string recId in deletedQuestions) //check for deleted objects
                    {
                        // The answers are looked up before the deletes are queued, while the
                        // question still exists.
                        List<RiskAnswers> ansList = getQuestionAnswers(recId, context);
                        tran.AddDelete(RISK_QUESTION_TABLE, recId);
                        foreach (RiskAnswers ans in ansList)
                        {
                            tran.AddDelete(RISK_ANSWER_TABLE, ans.RecId);
                        }                        
                    }
                    
                    tran.Execute(err, exec, resp);
                    tran.Commit();
                    // Errors are inspected only after Commit has been called.
                    if (err.HasErrors())
                    {
                        throw new SaaSException(err.GetMessageText());
                    }
                   
                }
            }catch(Exception e)
            {
                // The SaaSException thrown above is also caught here, so its message ends up
                // nested inside this one.
                throw new SaaSException(S._S("Error deleting risk questions: ") + e.ToString()); 
            }
            
        }              
        
        /// <summary>
        /// Same flow as deleteRiskQuestion but for single answers, with no cascade to anything
        /// else.
        /// </summary>
        public static void deleteRiskAnswer(string[] deletedAnswers, ISessionContext context)
        {
            try
            {
                SaveResponseErrors err = new SaveResponseErrors();
                ExecuteAction exec = new ExecuteAction();
                SaveAndActionResponse resp = new SaveAndActionResponse();


                using (ObjectTransaction tran = new ObjectTransaction(context))
                {
                    foreach (string recId in deletedAnswers) //check for deleted objects
                    {
                        tran.AddDelete(RISK_ANSWER_TABLE, recId);
                    }

                    tran.Execute(err, exec, resp);
                    tran.Commit();
                    if (err.HasErrors())
                    {
                        throw new SaaSException(err.GetMessageText());
                    }

                }
            }
            catch (Exception e)
            {
                throw new SaaSException(S._S("Error deleting risk answer: ") + e.ToString());
            }

        }
                
        /// <summary>
        /// Reads every risk level ordered by SortOrder on its own connection. A null MinPoint or
        /// MaxPoint becomes 0, so a level stored with no minimum and a maximum of 10 comes back as
        /// 0 to 10. Exceptions are not caught here.
        /// </summary>
        public static List<RiskLevel> GetRiskLevels(ISessionContext context)
        {
            List<RiskLevel> rlList = new List<RiskLevel>();
            using (Connection conn = new DataLayer.Connection(context))
            {
                ObjectQuery levelQ = new ObjectQuery(context) { Connection = conn };
                ObjectTable t = levelQ.AddTable(RISKLEVL_TABLE);
                levelQ.AddFields(t.TableKey, "RecId", "LastModDateTime", "RiskLevel", "MinPoint", "MaxPoint");
                levelQ.AddOrderBy((r) => r[t, "SortOrder"]);

                foreach (Record rl in levelQ)
                {
                    // GetValue with Convert.ToInt32 accepts whatever numeric type the column
                    // holds, while the null check supplies the default.
                    object minObj = rl.of[t, "MinPoint"].GetValue();
                    object maxObj = rl.of[t, "MaxPoint"].GetValue();
                    rlList.Add(new RiskLevel
                    {
                        RecId = (string)rl.of[t, "RecId"],
                        RiskLevelText = (string)rl.of[t, "RiskLevel"],
                        MinPoint = minObj == null ? 0 : Convert.ToInt32(minObj),
                        MaxPoint = maxObj == null ? 0 : Convert.ToInt32(maxObj),
                        LastModDateTime = (DateTime)rl.of[t, "LastModDateTime"]
                    });
                }
            }
            return rlList;
        }
       
        /// <summary>
        /// Queues updates of only MinPoint, MaxPoint and the audit fields for each level; level
        /// text and sort order are never changed here. Each RiskLevel must carry the RecId of an
        /// existing row.
        /// </summary>
        public static void updateRiskLevels(List<RiskLevel> rlList, ISessionContext context, ObjectTransaction tran, SaveResponseErrors errors)
        {
            try
            {
                foreach (RiskLevel rl in rlList)
                {
                    var nameValues = new Dictionary<string, object>
                    {
                        { "MinPoint" , rl.MinPoint },
                        { "MaxPoint", rl.MaxPoint },
                        { "LastModDateTime", DateTime.UtcNow },
                        { "LastModBy", context.LoginID() }
                    };

                    tran.AddUpdate(RISKLEVL_TABLE, rl.RecId, nameValues, errors);
                }

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Replaces every risk answer stored for the object and writes the level text, level id,
        /// sum and total score, exactly as the caller supplied them, onto the Change# record keyed
        /// by objectRecId. On success it returns GetObjectRiskQuestions for the object with the
        /// save response attached; any failure becomes a status false response.
        /// </summary>
        public static RCResponse UpdateObjectRisk(string objectRecId, List<QuestionAnswers> questionAnswers, ISessionContext context,
            string objectRiskLevel, string objectRiskLevelId, double riskSum, int riskTotalScore)
        {
            try
            {
                SaveResponseErrors err = new SaveResponseErrors();
                ExecuteAction execAction = new ExecuteAction();
                SaveAndActionResponse resp = null;

                // Existing pairs are read before the transaction opens, so the deletes below cover
                // exactly the rows present at that moment.
                var prevRiskQAs = GetObjectRiskQA(objectRecId, context); //get list of existing qa for the object
                 

                using (ObjectTransaction tran = new ObjectTransaction(context))
                {
                    // This is delete-then-insert rather than matching old rows to new ones; an
                    // empty questionAnswers list leaves the object with no stored answers.
                    foreach (QuestionAnswers qa in prevRiskQAs)
                    {
                       tran.AddDelete(RISK_QUESTIONANSWER_TABLE, qa.RecId);
                    }
                    foreach (QuestionAnswers qa in questionAnswers)
                    {
                      // Each new pair gets its own RecId, which serves both as the insert key and
                      // as the stored RecId value.
                      var recId=   ODB.NewGuid(context.ApplicationID());
                        var nameValues = new Dictionary<string, object>
                        {
                            { "Object_Valid", objectRecId },
                            { "QuestionId_Valid", qa.QuestionRecId },
                            { "Answer_Valid", qa.AnswerRecId},
                            { "RecId", recId}                            
                        };
                        tran.AddInsert(true, RISK_QUESTIONANSWER_TABLE, recId, nameValues, err);
                    }
                    var nameValuesUpdateChange = new Dictionary<string, object>
                    {
                        {"RiskLevel", objectRiskLevel},
                        {"RiskLevel_Valid",objectRiskLevelId },
                        {"RiskSum",riskSum },
                        {"RiskTotalScore",riskTotalScore }
                    };

                    // objectRecId is used directly as the Change# key, so it must identify a
                    // Change# record.
                    tran.AddUpdate(CHANGE_TABLE, objectRecId , nameValuesUpdateChange, err);
                    resp = ObjectSave.ExecuteAndCommit(tran, err, execAction);
                    // saved is set before err is checked; when errors exist, the exception below
                    // means the caller receives the catch block's response instead.
                    resp.saved = true;

                    SaveBatch.BuildResponse(tran, (s) => { return null; }, resp);
                        

                    // The error check comes after ExecuteAndCommit and BuildResponse, so those
                    // steps run even when the save reported errors.
                    if (err.HasErrors())
                    {
                        throw new SaaSException(err.GetMessageText());
                    }
                }

                var returnResp = GetObjectRiskQuestions(objectRecId, context);
                returnResp.SaveResponse = resp;
                return returnResp;
            }
            catch (Exception e)
            {
                return new RCResponse
                {
                    status = false,
                    message = S._S("Error saving risk: ") + e.ToString()
                };
            }
        }

        private static void populateQARow(Row row, QuestionAnswers qa, string objectRecId)
        {
            var nameValues = new Dictionary<string, object>
                    {
                    { "Object_RecId", objectRecId },
                    { "Question_RecId", qa.QuestionRecId },
                    { "Answer_RecId", qa.AnswerRecId},                    
                    { "RecId", ODB.NewGuid() }
                     };            
        }

        /// <summary>
        /// Combines the questionnaire, the object's stored answers, a read-only flag and the values
        /// that GetObjectRiskSumandLevel places on the same response object.
        /// </summary>
        public static RCResponse GetObjectRiskQuestions(string objectRecId, ISessionContext context)
        {
            try
            {
                var returnResp = GetRiskQuestions(context);
                returnResp.questionAnswers = GetObjectRiskQA(objectRecId, context);

                // Editing needs both rights, so a user who has Create but not Modify on the
                // question-answer table still gets a read-only view.
                if (!Authorization.HasObjectRight(context, RISK_QUESTIONANSWER_TABLE, SecurityRight.Create) || !Authorization.HasObjectRight(context, RISK_QUESTIONANSWER_TABLE, SecurityRight.Modify))
                {
                    returnResp.isReadOnly = true;
                }

                GetObjectRiskSumandLevel(objectRecId, context, returnResp);

                return returnResp;
            }
            catch (Exception e)
            {
                // Exceptions from the answer lookup, the rights checks or GetObjectRiskSumandLevel
                // are turned into a failed response here.
                return new RCResponse
                {
                    status = false,
                    message = S._S("Error fetching risk") + e.ToString() 
                };
            }
        }        
        
    }
}
