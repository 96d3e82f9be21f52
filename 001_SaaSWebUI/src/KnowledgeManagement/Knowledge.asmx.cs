/*
 * Exposes the knowledge base to script clients as web methods. Each method checks the knowledge
 * license and then the session before passing its arguments to KnowledgeController with the
 * session context. Most methods are thin pass-throughs. The self-service workspace call also
 * supplies a callback that adds the default saved search, and it records a performance timing. The
 * article grid call adds its own filter conditions to a GridData2 query as the query is built.
 * Both feedback methods HTML-encode the user's comments before the controller sees them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Security.AntiXss;
using System.Web.Services;
using DataLayer;
using HEAT.KnowledgeBase.Controllers;
using HEAT.KnowledgeBase.Models;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using HEAT.SelfService.Controllers;
using HEAT.SelfService.Models;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.Action;
using SaaS.WebUI.Context;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.Licensing;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.KnowledgeManagement
{
    [ToolboxItem(false)]
    [ScriptService()]
    public class Knowledge : AppWebService
    {
        #region Constructors

        public Knowledge() { }

        /// <summary>
        /// This overload hands an ASP.NET Core HttpContext to the AppWebService base.
        /// </summary>
        public Knowledge(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

        #endregion

        #region WebMethods

        [WebMethod(Description = "Return Knowledge Self Service data")]
        public KnowledgeWorkspaceData GetKnowlegeWorkspaceData()
        {
            // The license is asserted before the session in every method here, so an unlicensed
            // request fails on the license check first.
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            return KnowledgeController.GetKnowlegeWorkspaceData(SessionContext);
        }

        [WebMethod(Description = "Return Knowledge Self Service data")]
        public KnowledgeWorkspaceData GetSelfServiceKnowlegeWorkspaceData()
        {
            DateTime currentTime;
            // The out parameter captures the start time that LogPerformance receives after the
            // controller returns. If an assert below throws, no timing entry is written.
            ServiceManager.Logging.Central.Logger.Instance.IsPerformanceLogEnabled(SessionContext.ApplicationID(), out currentTime);
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            // The callback lets the controller add the default saved search for knowledge records
            // to the workspace data. When none is defined, DefaultSearchQuery and
            // DefaultSearchName are left as the controller set them.
            var result = KnowledgeController.GetSelfServiceKnowlegeWorkspaceData(SessionContext, data =>
            {
                var defaultSearch = HEAT.ObjectMatching.Controllers.SearchController.GetDefaultSearchDefinition("FRS_Knowledge#", SessionContext);

                if (defaultSearch != null)
                {
                    // The saved query is stored as JSON text and is deserialized into the same
                    // SearchCondition list type that SearchKnowledge accepts.
                    data.DefaultSearchQuery = new ExtJs.JavaScriptSerializer().Deserialize<System.Collections.Generic.List<SearchCondition>>(defaultSearch.Query);
                    data.DefaultSearchName = defaultSearch.Name;
                }
            });
            var context = ContextConverter.Convert(SessionContext);
            // The entry is labeled with the caller's host address and the start time captured
            // above.
            ServiceManager.Logging.Central.Logger.Instance.LogPerformance(context, HttpContext.Current.Request.UserHostAddress, currentTime, "Knowledge.GetSelfSvcKnwlgeWSData");
            return result;
        }

        [WebMethod(Description = "Return categories for self service")]
        public object GetCategories(string formName, string fieldName, string parentFiledName, string parentValue, string parentValidValue, string leafCall, string level)
        {
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            // All seven strings, including leafCall and level, are passed through unchanged.
            return KnowledgeController.GetCategories(formName, fieldName, parentFiledName, parentValue, parentValidValue, leafCall, level, SessionContext);
        }

        [WebMethod(Description = "Return categories for admin configuration")]
        public object GetFRSKnowledgeFileds()
        {
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            return KnowledgeController.GetFRSKnowledgeFileds(SessionContext);
        }

        [WebMethod(Description = "Return Knowledge Self Service data")]
        public List<TreeNode> GetSubCategories(string categoryId)
        {
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            return KnowledgeController.GetSubCategories(categoryId, SessionContext);
        }

        [WebMethod(Description = "Return Knowledge Self Service data")]
        public KnowledgeSearchResults SearchKnowledge(List<SearchCondition> conditionList, long pageNumber, long pageSize, string orderBy)
        {
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            var query = new SearchQuery();
            // The client's conditions are copied into a SearchQuery in the order given.
            query.AddRange(conditionList);

            return KnowledgeController.SearchKnowledge(query, pageNumber, pageSize, orderBy, SessionContext);
        }

        [WebMethod]
        public string GetArticles(string searchText, string categoryId, string subCategoryId, GridParams gp, string tag)
        {
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            // The grid definition and the extra RecId column are fixed on the server, replacing
            // what the client sent. A page size of zero or less falls back to 50.
            gp.GridDefName = "WebUI.KnowledgeBase";
            gp.AddFields = new List<string> { "RecId" };

            if (gp.PageSize <= 0) gp.PageSize = 50;
            GridData2 grid = new GridData2(gp, SessionContext);

            // Filters are added to gp.SearchTree only when the grid builds its query. The handler
            // reaches them through the captured gp.
            grid.OnQueryCreated += (query) =>
            {
                // This condition is built every time, but it is only added in the plain
                // subcategory branch below.
                var conditionSubCategory = new SearchCondition()
                {
                    SearchFieldName = "SubCategory_Valid",
                    CompareOperator = Comparator.Equal,
                    ConditionValue = subCategoryId,
                    ExtraParameter = new ConditionParameters()
                    {
                        DataType = "text",
                        Delimiter = FieldParser.EnumeratedDelimiter.Semicolon,
                        RecIDType = ""
                    }
                };
                if (gp != null && gp.SearchTree != null)
                {
                    string isAuthorityName;
                    // A subcategory id of "KD" filters by the whole category, using
                    // Category_Valid, instead of by a subcategory.
                    if ("KD".Equals(subCategoryId))
                    {

                        gp.SearchTree.AddNewCmp(new SearchCondition(){
                                                SearchFieldName = "Category_Valid",
                                                CompareOperator = Comparator.Equal,
                                                ConditionValue = categoryId,
                                                ExtraParameter = new ConditionParameters
                                                {
                                                    DataType = "text",
                                                    Delimiter =
                                                        FieldParser.EnumeratedDelimiter
                                                                   .Semicolon,
                                                    RecIDType = ""
                                                }
                                            });

                    }
                    else if (!"AllKM".Equals(categoryId) && !"".Equals(subCategoryId))
                    {

                        // Any other subcategory filters by SubCategory_Valid. When the category is
                        // "AllKM" or the subcategory is empty, no category filter is added at all.
                        gp.SearchTree.AddNewCmp(conditionSubCategory);

                    } if(!"All".Equals((isAuthorityName = SessionContext.GetSessionValue("IsAuthorityName"))) && !"".Equals(isAuthorityName)) { 
                        // The tag filter is chosen independently of the category branch above. A
                        // session IsAuthorityName other than "All" or empty takes precedence over
                        // the tag argument. Example: categoryId "C1", subCategoryId "KD", session
                        // value "All" and tag "T" give the conditions Category_Valid = C1 and Tag
                        // = T.
                        gp.SearchTree.AddNewCmp(new SearchCondition()
                                                {
                                                    SearchFieldName = "Tag",
                                                    CompareOperator = Comparator.Equal,
                                                    ConditionValue = isAuthorityName,
                                                    ExtraParameter = new ConditionParameters
                                                    {
                                                        DataType = "text",
                                                        Delimiter = FieldParser.EnumeratedDelimiter.Semicolon,
                                                        RecIDType = ""
                                                    }
                                                });
                                            }
					else if(tag != "All") {
							// The tag argument is used only when the session value is "All" or
							// empty. A tag of "All" adds no tag condition.
							gp.SearchTree.AddNewCmp(new SearchCondition()
                                                {
                                                    SearchFieldName = "Tag",
                                                    CompareOperator = Comparator.Equal,
                                                    ConditionValue = tag,
                                                    ExtraParameter = new ConditionParameters
                                                    {
                                                        DataType = "text",
                                                        Delimiter = FieldParser.EnumeratedDelimiter.Semicolon,
                                                        RecIDType = ""
                                                    }
                                                });
						}
                }
            };

            return grid.GetRows();
        }

        [WebMethod]
        public KnowledgeArticle GetArticleById(string recId, bool isRefresh)
        {
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            return KnowledgeController.GetArticleById(recId, isRefresh, SessionContext);
        }

        [WebMethod]
        public SaveAndActionResponse SaveFeedback(int? rating, string comments, bool isArticleUseful, string articleId, string actionForIncidentCreation)
        {
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            // Comments are HTML-encoded with named entities before being passed on. The delegates
            // give the controller the attachment configuration for an application id and a fresh
            // ExecuteAction. The final false is the only argument that differs from
            // InsertFeedback.
            return KnowledgeController.SaveFeedback(articleId, rating, isArticleUseful, AntiXssEncoder.HtmlEncode(comments, true), actionForIncidentCreation, SessionContext,
                               (applicationId) => ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(applicationId),
                               () => new ExecuteAction(), false);
        }

        [WebMethod]
        public SaveAndActionResponse InsertFeedback(int? rating, string comments, bool isArticleUseful, string articleId, string actionForIncidentCreation)
        {
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            // This is the same call as SaveFeedback except that the final flag is true.
            return KnowledgeController.SaveFeedback(articleId, rating, isArticleUseful, AntiXssEncoder.HtmlEncode(comments, true), actionForIncidentCreation, SessionContext,
                               (applicationId) => ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(applicationId),
                               () => new ExecuteAction(), true);
        }

        [WebMethod]
        public List<ArticleFeedback> GetFeedbacksByArticleId(string articleId)
        {
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            return KnowledgeController.GetFeedbacksByArticleId(articleId, SessionContext);
        }

        [WebMethod]
        public ArticleFeedback GetFeedbackByArticleId(string articleId)
        {
            LicensedFeatures.AssertKnowledge();
            SessionAssert();

            // The current user's info selects that user's own feedback for the article, while
            // GetFeedbacksByArticleId returns every feedback entry for it.
            UserInfo userInfo = UserInfoController.RetrieveUserInfoEx(SessionContext);

            return KnowledgeController.GetFeedbackByArticleIdAndUser(articleId, userInfo, SessionContext);
        }
        #endregion
    }
}
