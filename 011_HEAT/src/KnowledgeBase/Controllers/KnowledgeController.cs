using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.KnowledgeBase.Models;
using HEAT.ObjectMatching.Models;
using HEAT.SelfService.Models;
using MetaDataDefinition.Revisions.R1;

namespace HEAT.KnowledgeBase.Controllers
{
    public static class KnowledgeController
    {
        private const string KnowledgeInTenantDatabase = "Knowledge articles are stored in the tenant database (FRS_Knowledge).";

        public static KnowledgeWorkspaceData GetKnowlegeWorkspaceData(ISessionContext sessionContext)
        {
            throw new NotImplementedException(KnowledgeInTenantDatabase);
        }

        public static KnowledgeWorkspaceData GetSelfServiceKnowlegeWorkspaceData(ISessionContext sessionContext, Action<KnowledgeWorkspaceData> applyDefaultSearch)
        {
            var data = GetKnowlegeWorkspaceData(sessionContext);
            applyDefaultSearch?.Invoke(data);
            return data;
        }

        public static object GetCategories(string formName, string fieldName, string parentFieldName, string parentValue, string parentValidValue, string leafCall, string level,
            ISessionContext sessionContext)
        {
            throw new NotImplementedException(KnowledgeInTenantDatabase);
        }

        public static object GetFRSKnowledgeFileds(ISessionContext sessionContext)
        {
            throw new NotImplementedException(KnowledgeInTenantDatabase);
        }

        public static List<TreeNode> GetSubCategories(string categoryId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(KnowledgeInTenantDatabase);
        }

        public static KnowledgeSearchResults SearchKnowledge(SearchQuery query, long pageNumber, long pageSize, string orderBy, ISessionContext sessionContext)
        {
            throw new NotImplementedException(KnowledgeInTenantDatabase);
        }

        public static KnowledgeSearchResult SearchSelfServiceKnowledge(List<SearchSource> sources, List<SearchCondition> searchQuery, int rowBegin, int numberOfRows,
            string orderBy, ISessionContext sessionContext)
        {
            throw new NotImplementedException(KnowledgeInTenantDatabase);
        }

        public static void AddFulltextCondition(ISessionContext sessionContext, ObjectQuery query, string tableRef, List<SearchCondition> searchQuery, bool searchAttachments,
            bool matchAnyWord)
        {
            throw new NotImplementedException("Full-text conditions depend on the tenant's full-text catalogue.");
        }

        public static KnowledgeArticle GetArticleById(string recId, bool isRefresh, ISessionContext sessionContext)
        {
            throw new NotImplementedException(KnowledgeInTenantDatabase);
        }

        public static SaveAndActionResponse SaveFeedback(string articleId, int? rating, bool isArticleUseful, string comments, string actionForIncidentCreation,
            ISessionContext sessionContext, Func<string, AttachmentsConfiguration> getAttachmentsConfiguration, Func<IExecuteAction> createAction, bool insertOnly)
        {
            throw new NotImplementedException(KnowledgeInTenantDatabase);
        }

        public static List<ArticleFeedback> GetFeedbacksByArticleId(string articleId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(KnowledgeInTenantDatabase);
        }

        public static ArticleFeedback GetFeedbackByArticleIdAndUser(string articleId, UserInfo userInfo, ISessionContext sessionContext)
        {
            throw new NotImplementedException(KnowledgeInTenantDatabase);
        }
    }
}
