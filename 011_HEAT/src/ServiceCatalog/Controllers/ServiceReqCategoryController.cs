using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Localization;
using HEAT.ServiceCatalog.Models;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceReqCategoryController
    {
        private const string CategoriesInTenantDatabase = "Request offering categories are stored in the tenant database (ServiceReqCategory).";

        public static List<scServiceReqCategory> GetCategories(ISessionContext sessionContext)
        {
            return GetCategories(sessionContext, null, out _);
        }

        public static List<scServiceReqCategory> GetCategories(ISessionContext sessionContext, string parentId, out Dictionary<string, scServiceReqCategory> parentCategories)
        {
            throw new NotImplementedException(CategoriesInTenantDatabase);
        }

        public static List<scServiceReqCategory> GetCategoriesWithLocalization(ISessionContext sessionContext, ILocalizationController localization)
        {
            throw new NotImplementedException(CategoriesInTenantDatabase);
        }

        public static List<scServiceReqCategory> GetCategoriesNonFlat(ISessionContext sessionContext, List<scServiceReqCategory> defaultItems, bool includedisabled = false, bool localized = false)
        {
            var result = new List<scServiceReqCategory>(defaultItems ?? new List<scServiceReqCategory>());
            result.AddRange(GetCategories(sessionContext).Where(c => includedisabled || !c.bDisabled));
            return result;
        }

        public static List<scServiceReqCategory> GetCategoriesFlat(ISessionContext sessionContext, List<scServiceReqCategory> defaultItems, bool hideEmpty = false, bool localized = false, string userRecId = null)
        {
            var result = new List<scServiceReqCategory>(defaultItems ?? new List<scServiceReqCategory>());
            foreach (var root in GetCategories(sessionContext).Where(c => !c.bDisabled))
                Flatten(root, result);
            return result;
        }

        public static List<scServiceReqCategory> GetServiceCategories(ISessionContext sessionContext)
        {
            throw new NotImplementedException("Service categories are stored in the tenant database.");
        }

        public static List<scServiceReqCategory> GetServicesLikeCategories(ISessionContext sessionContext)
        {
            throw new NotImplementedException("Services are stored in the tenant database.");
        }

        public static List<scServiceReqCategory> GetServicesLikeCategoriesWithAll(ISessionContext sessionContext)
        {
            var result = new List<scServiceReqCategory> { new scServiceReqCategory("_All_", "All") };
            result.AddRange(GetServicesLikeCategories(sessionContext));
            return result;
        }

        public static scServiceReqCategory GetSubTreeCategories(string categoryId, ISessionContext sessionContext)
        {
            return Find(GetCategories(sessionContext), categoryId);
        }

        public static List<string> GetAllChildsIds(scServiceReqCategory tree)
        {
            var ids = new List<string>();
            if (tree == null)
                return ids;
            var flat = new List<scServiceReqCategory>();
            Flatten(tree, flat);
            ids.AddRange(flat.Select(c => c.strRecId).Where(id => !string.IsNullOrEmpty(id)));
            return ids;
        }

        public static string InsertCategory(string name, string description, string parentId, TranslationTable translations, ISessionContext sessionContext,
            HttpContext httpContext, Func<object> createAction, ILocalizationController localization)
        {
            throw new NotImplementedException(CategoriesInTenantDatabase);
        }

        public static void UpdateCategory(string categoryId, string name, string description, TranslationTable translations, string parentId, ISessionContext sessionContext,
            HttpContext httpContext, Func<object> createAction, ILocalizationController localization)
        {
            throw new NotImplementedException(CategoriesInTenantDatabase);
        }

        public static void UpdateCategoriesOrder(List<scServiceReqCategory> categories, ISessionContext sessionContext, HttpContext httpContext, Func<object> createAction,
            ILocalizationController localization)
        {
            throw new NotImplementedException(CategoriesInTenantDatabase);
        }

        public static bool DeleteCategory(string categoryId, ISessionContext sessionContext, HttpContext httpContext, ILocalizationController localization)
        {
            throw new NotImplementedException(CategoriesInTenantDatabase);
        }

        private static void Flatten(scServiceReqCategory category, List<scServiceReqCategory> result)
        {
            result.Add(category);
            if (category.lstSubCategories == null)
                return;
            foreach (var child in category.lstSubCategories)
                Flatten(child, result);
        }

        private static scServiceReqCategory Find(IEnumerable<scServiceReqCategory> categories, string categoryId)
        {
            foreach (var category in categories)
            {
                if (string.Equals(category.strRecId, categoryId, StringComparison.OrdinalIgnoreCase))
                    return category;
                var found = category.lstSubCategories == null ? null : Find(category.lstSubCategories, categoryId);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}
