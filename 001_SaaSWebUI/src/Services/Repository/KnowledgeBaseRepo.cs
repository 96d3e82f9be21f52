/*
 * Creates knowledge article records, each inserted on its own connection and transaction and
 * committed only when the insert reports exactly one row. Two methods take title, details and
 * keywords from a summarization web API for an incident number and draw the article number from a
 * counter; the other two take all values from a KnowledgeBase model. The plain variants return the
 * new record id, or an empty string on failure, while the WithResponse variants return a
 * KBResponse carrying the id or an error message. SetKnowledgeDefaultValues fills the fields
 * common to all four.
 */
using DataLayer;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Method = RestSharp.Method;

namespace SaaS.WebUI.Services.Repository
{
    public class KnowledgeBaseRepo
    {
        /// <summary>
        /// FRS_Knowledge is the table used by the Save methods; the Create methods insert into
        /// whatever tableRef they are given.
        /// </summary>
        private const string KNOWLEDGE_TABLE_REF = "FRS_Knowledge";
        private const string KNOWLEDGETYPE_DOCUMENT = "Document";
        private const string KNOWLEDGE_COUNTER = "KnowledgeCounter";

        public KnowledgeBaseRepo()
        {
        }

        public string CreateKnowledgeRecord(ISessionContext sessionContext, string tableRef, string incidentNumber)
        {
            // The id is generated up front and becomes both the row's RecId and the return value,
            // but is returned only after a successful commit.
            var id = DataLayer.ODB.NewGuid();
            try
            {
                using (Connection con = new Connection(sessionContext))
                {
                    using (ITransaction tran = con.StartTransaction())
                    {
                        var insert = new Insert(tableRef) { Connection = con };
                        // The knowledge number comes from the KnowledgeCounter counter through the
                        // open connection, before the web call is made.
                        var KNOutput = CounterController.IncrementValue(
                            KNOWLEDGE_COUNTER,
                            sessionContext,
                            con
                        );
                        // The article text comes from the summarization endpoint for this incident
                        // on the session's own server, authorized with the session key.
                        var apiUri = sessionContext.ServerURL() + "/AIITSM/api/summarization/KnowledgeArticlev1/" + incidentNumber;
                        var dict = new Dictionary<string, object>();
                        using (var restClient = new RestClient())
                        {
                            var restRequest = new RestRequest(apiUri, Method.Get);
                            restRequest.AddHeader("Authorization", sessionContext.SessionKey());

                            // Task.Run(...).Result blocks this thread until the response arrives;
                            // any exception the call raises comes out wrapped in an
                            // AggregateException and lands in the outer catch.
                            var response = Task
                                                .Run(async () =>
                                                {
                                                    return await restClient.GetAsync(restRequest);
                                                })
                                                .Result;

                            dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.Content);
                        }
                        insert = SetKnowledgeDefaultValues(insert, id, sessionContext, con);
                        // The response must be a JSON object with title, description and keywords;
                        // a missing key makes the indexer throw, which ends in the empty-string
                        // return.
                        insert.SetValue("Title", dict["title"].ToString());
                        insert.SetValue("Details", dict["description"].ToString());
                        insert.SetValue("Keywords", dict["keywords"].ToString());
                        insert.SetValue("KnowledgeNumber", KNOutput);

                        try
                        {
                            // Anything but exactly one inserted row, or an exception from the
                            // insert, rolls back and returns an empty string.
                            if (insert.Execute() != 1)
                            {
                                tran.Rollback();
                                return string.Empty;
                            }
                            tran.Commit();
                        }
                        catch (Exception)
                        {
                            tran.Rollback();
                            return string.Empty;
                        }

                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }

            return id;
        }
        /// <summary>
        /// Same flow as CreateKnowledgeRecord but with no inner catch around the insert: any
        /// exception becomes a KBResponse whose message embeds the exception text, with an empty
        /// RecId.
        /// </summary>
        public Models.KBResponse CreateKnowledgeRecordWithKBResponse(ISessionContext sessionContext, string tableRef, string incidentNumber)
        {
            var id = DataLayer.ODB.NewGuid();
            try
            {
                using (Connection con = new Connection(sessionContext))
                {
                    using (ITransaction tran = con.StartTransaction())
                    {
                        var insert = new Insert(tableRef) { Connection = con };
                        var KNOutput = CounterController.IncrementValue(
                            KNOWLEDGE_COUNTER,
                            sessionContext,
                            con
                        );
                        var apiUri = sessionContext.ServerURL() + "/AIITSM/api/summarization/KnowledgeArticlev1/" + incidentNumber;
                        var dict = new Dictionary<string, object>();
                        using (var restClient = new RestClient())
                        {
                            var restRequest = new RestRequest(apiUri, Method.Get);
                            restRequest.AddHeader("Authorization", sessionContext.SessionKey());

                            var response = Task
                                                .Run(async () =>
                                                {
                                                    return await restClient.GetAsync(restRequest);
                                                })
                                                .Result;

                            dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.Content);
                        }

                        insert = SetKnowledgeDefaultValues(insert, id, sessionContext, con);
                        insert.SetValue("Title", dict["title"].ToString());
                        insert.SetValue("Details",dict["description"].ToString());
                        insert.SetValue("Keywords", dict["keywords"].ToString());
                        insert.SetValue("KnowledgeNumber", KNOutput);

                        if (insert.Execute() != 1)
                        {
                            tran.Rollback();
                            return new Models.KBResponse { ErrorMessage = "Not able to Create", RecId = string.Empty };
                        }
                        tran.Commit();
                    }
                }
            }
            catch (Exception e)
            {
                return new Models.KBResponse { ErrorMessage = $"Excetion {e} occured", RecId = string.Empty };
            }

            return new Models.KBResponse { ErrorMessage = string.Empty, RecId = id };

        }

        /// <summary>
        /// Stores a caller-supplied article, with its ArticleNumber as the knowledge number; no
        /// counter or web call is involved.
        /// </summary>
        public string SaveKnowledgeRecord(ISessionContext sessionContext, Models.KnowledgeBase knowledgeBase)
        {
            var id = DataLayer.ODB.NewGuid();
            try
            {
                using (Connection con = new Connection(sessionContext))
                {
                    using (ITransaction tran = con.StartTransaction())
                    {
                        var insert = new Insert(KNOWLEDGE_TABLE_REF) { Connection = con };

                        insert = SetKnowledgeDefaultValues(insert, id, sessionContext, con);
                        insert.SetValue("Title", knowledgeBase.Title);
                        insert.SetValue("Details", knowledgeBase.Description);
                        insert.SetValue("Keywords", knowledgeBase.Keywords);
                        insert.SetValue("KnowledgeNumber", knowledgeBase.ArticleNumber);

                        try
                        {
                            if (insert.Execute() != 1)
                            {
                                tran.Rollback();
                                return string.Empty;
                            }
                            tran.Commit();
                        }
                        catch (Exception)
                        {
                            tran.Rollback();
                            return string.Empty;
                        }

                    }
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }

            return id;
        }
        /// <summary>
        /// Only the insert and commit are guarded here, so failures while opening the connection,
        /// starting the transaction or setting values reach the caller instead of becoming a
        /// KBResponse.
        /// </summary>
        public Models.KBResponse SaveKnowledgeRecordWithResponse(ISessionContext sessionContext, Models.KnowledgeBase knowledgeBase)
        {
            var id = DataLayer.ODB.NewGuid();

            using (Connection con = new Connection(sessionContext))
            {
                using (ITransaction tran = con.StartTransaction())
                {
                    var insert = new Insert(KNOWLEDGE_TABLE_REF) { Connection = con };

                    insert = SetKnowledgeDefaultValues(insert, id, sessionContext, con);
                    insert.SetValue("Title", knowledgeBase.Title);
                    insert.SetValue("Details", knowledgeBase.Description);
                    insert.SetValue("Keywords", knowledgeBase.Keywords);
                    insert.SetValue("KnowledgeNumber", knowledgeBase.ArticleNumber);

                    try
                    {
                        if (insert.Execute() != 1)
                        {
                            tran.Rollback();
                            return new Models.KBResponse { ErrorMessage = "Cound not save the article", RecId = string.Empty };
                        }
                        tran.Commit();
                    }
                    catch (Exception e)
                    {
                        tran.Rollback();
                        return new Models.KBResponse { ErrorMessage = $"Excetion {e} occured", RecId = string.Empty };
                    }
                }
            }

            return new Models.KBResponse { ErrorMessage = string.Empty, RecId = id };
        }

        /// <summary>
        /// Sets the fields shared by every record: the new id, the Document type, the current login
        /// as creator and last modifier, Draft status and UTC timestamps; it returns the same
        /// command.
        /// </summary>
        private Insert SetKnowledgeDefaultValues(Insert command, string id, ISessionContext sessionContext, Connection connection)
        {
            command.SetValue("RecId", id);
            command.SetValue("FRS_KnowledgeType", KNOWLEDGETYPE_DOCUMENT);
            command.SetValue("LastModBy", sessionContext.LoginID());
            command.SetValue("CreatedBy", sessionContext.LoginID());
            command.SetValue("Status", "Draft");
            // Each timestamp reads the clock separately, so the two values can differ slightly.
            command.SetValue("LastModDateTime", DateTime.UtcNow);
            command.SetValue("CreatedDateTime", DateTime.UtcNow);
            return command;
        }

    }

}
