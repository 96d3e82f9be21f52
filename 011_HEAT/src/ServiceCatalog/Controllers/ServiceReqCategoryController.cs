/*
 * Keeps the service-request category tree and its links to offerings. GetCategories reads every
 * category row, ordered by SortOrder and then Name, and links each row to its parent in memory.
 * The other readers walk that tree with Flatten or Find to produce flat lists, nested lists or
 * subtrees, and some filter it by the disabled flag or by published offerings. The writers open
 * their own connections and stamp audit columns through SetModified, which the request controller
 * also calls. GetCategories is called again on every read, so the results are never cached between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Localization;
using HEAT.ServiceCatalog.Models;
using MetaDataDefinition;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace HEAT.ServiceCatalog.Controllers
{
    /// <summary>
    /// Stateless; each public method opens and disposes its own Connection, so calls do not share a
    /// transaction.
    /// </summary>
    public static class ServiceReqCategoryController
    {
        private const string CategoryTable = "ServiceReqCategory";
        private const string TemplateCategoryTable = "ServiceReqTemplateCategory";
        private const string ServiceTable = "CI";

        public static List<scServiceReqCategory> GetCategories(ISessionContext sessionContext)
        {
            return GetCategories(sessionContext, null, out _);
        }

        /// <summary>
        /// Builds the whole tree and returns either the roots (parentId null or empty) or the child
        /// list of parentId, which is empty when that id is unknown. The out dictionary holds every
        /// category keyed by RecId, case-insensitively, not only the parents.
        /// </summary>
        public static List<scServiceReqCategory> GetCategories(ISessionContext sessionContext, string parentId, out Dictionary<string, scServiceReqCategory> parentCategories)
        {
            var all = new List<scServiceReqCategory>();
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name", "Description", "Icon", "ParentLink_RecID", "SortOrder", "IsDisabled");
                query.AddTable(CategoryTable);
                // The order set here also becomes the order of each lstSubCategories, because
                // children are appended while the sorted list is walked.
                query.AddOrderBy(r => r.tf["SortOrder"]);
                query.AddOrderBy(r => r.tf["Name"]);
                foreach (Record r in query)
                {
                    all.Add(new scServiceReqCategory
                    {
                        strRecId = r.tf["RecId"].FetchString(),
                        strName = r.tf["Name"].FetchString(),
                        strDisplayName = r.tf["Name"].FetchString(),
                        strDescription = r.tf["Description"].FetchString(),
                        strIcon = r.tf["Icon"].FetchString(),
                        strParentId = r.tf["ParentLink_RecID"].FetchString(),
                        iOrder = r.tf["SortOrder"].FetchInt() ?? 0,
                        bDisabled = r.tf["IsDisabled"].FetchBool() ?? false
                    });
                }
            }

            // ToDictionary throws if two rows share a RecId that differs only in case.
            parentCategories = all.ToDictionary(c => c.strRecId, StringComparer.OrdinalIgnoreCase);
            var roots = new List<scServiceReqCategory>();
            foreach (var category in all)
            {
                scServiceReqCategory parent;
                // A category becomes a root when it has no parent id, when its parent is not among
                // the rows, or when it names itself as parent, so it is never lost or looped.
                if (!string.IsNullOrEmpty(category.strParentId) && parentCategories.TryGetValue(category.strParentId, out parent) && parent != category)
                    parent.lstSubCategories.Add(category);
                else
                    roots.Add(category);
            }
            if (string.IsNullOrEmpty(parentId))
                return roots;
            scServiceReqCategory start;
            // Returns the parent's own child list rather than a new list.
            return parentCategories.TryGetValue(parentId, out start) ? start.lstSubCategories : new List<scServiceReqCategory>();
        }

        public static List<scServiceReqCategory> GetCategoriesWithLocalization(ISessionContext sessionContext, ILocalizationController localization)
        {
            var result = new List<scServiceReqCategory>();
            foreach (var root in GetCategories(sessionContext))
                Flatten(root, result);
            return result;
        }

        /// <summary>
        /// Adds the roots after the given default items. The disabled filter looks only at the
        /// roots, and each root keeps its whole child list.
        /// </summary>
        public static List<scServiceReqCategory> GetCategoriesNonFlat(ISessionContext sessionContext, List<scServiceReqCategory> defaultItems, bool includedisabled = false, bool localized = false)
        {
            var result = new List<scServiceReqCategory>(defaultItems ?? new List<scServiceReqCategory>());
            result.AddRange(GetCategories(sessionContext).Where(c => includedisabled || !c.bDisabled));
            return result;
        }

        /// <summary>
        /// Adds the categories in depth-first order after the default items, leaving out disabled
        /// roots together with their subtrees. With hideEmpty, a category stays when it or any
        /// descendant has a published offering; for example, with A &gt; B and only B linked, both
        /// A and B stay.
        /// </summary>
        public static List<scServiceReqCategory> GetCategoriesFlat(ISessionContext sessionContext, List<scServiceReqCategory> defaultItems, bool hideEmpty = false, bool localized = false, string userRecId = null)
        {
            var result = new List<scServiceReqCategory>(defaultItems ?? new List<scServiceReqCategory>());
            var categories = new List<scServiceReqCategory>();
            foreach (var root in GetCategories(sessionContext).Where(c => !c.bDisabled))
                Flatten(root, categories);
            if (hideEmpty)
            {
                var used = GetCategoryIdsWithOfferings(sessionContext);
                categories = categories.Where(c => GetAllChildsIds(c).Any(id => used.Contains(id))).ToList();
            }
            result.AddRange(categories);
            return result;
        }

        /// <summary>
        /// Ids of the categories that hold at least one published offering.
        /// </summary>
        public static HashSet<string> GetCategoryIdsWithOfferings(ISessionContext sessionContext)
        {
            // Rows of the link table are joined to published offerings, and duplicate category ids
            // collapse into the case-insensitive set.
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddTable(new QuerySyntax.Table(TemplateCategoryTable, "tc"));
                // The template table reference is used without its trailing '#' characters.
                query.AddJoin("tc", new QuerySyntax.Table(ServiceReqTemplateController.TemplateTableRef.TrimEnd('#'), "t"), QueryJoinKind.InnerJoin,
                    r => r.tf["t.RecId"] == r.tf["tc.ServiceReqTemplateLink_RecID"]);
                query.AddFields("tc.ServiceReqCategoryLink_RecID");
                query.AddWhere(r => r.tf["t.Status"] == ServiceReqTemplateController.PublishedStatus);
                return new HashSet<string>(query.Select(r => r.tf["tc.ServiceReqCategoryLink_RecID"].FetchString()), StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Unlike hideEmpty in GetCategoriesFlat, this keeps only categories linked directly to a
        /// published offering, not their ancestors. It uses the depth-first order of the enabled
        /// roots.
        /// </summary>
        public static List<scServiceReqCategory> GetServiceCategories(ISessionContext sessionContext)
        {
            var used = GetCategoryIdsWithOfferings(sessionContext);
            var result = new List<scServiceReqCategory>();
            foreach (var root in GetCategories(sessionContext).Where(c => !c.bDisabled))
                Flatten(root, result);
            return result.Where(c => used.Contains(c.strRecId)).ToList();
        }

        /// <summary>
        /// Lists CI rows of type "Service", ordered by name and shaped as categories with no parent
        /// or children set.
        /// </summary>
        public static List<scServiceReqCategory> GetServicesLikeCategories(ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name", "Description");
                query.AddTable(ServiceTable);
                query.AddWhere(r => r.tf["CIType"] == "Service");
                query.AddOrderBy(r => r.tf["Name"]);
                return query.Select(r => new scServiceReqCategory(r.tf["RecId"].FetchString(), r.tf["Name"].FetchString())
                {
                    strDisplayName = r.tf["Name"].FetchString(),
                    strDescription = r.tf["Description"].FetchString()
                }).ToList();
            }
        }

        public static List<scServiceReqCategory> GetServicesLikeCategoriesWithAll(ISessionContext sessionContext)
        {
            // "_All_" is a fixed first entry ahead of the services.
            var result = new List<scServiceReqCategory> { new scServiceReqCategory("_All_", "All") };
            result.AddRange(GetServicesLikeCategories(sessionContext));
            return result;
        }

        /// <summary>
        /// Loads the whole tree and searches it depth-first; returns null when the id is not found.
        /// </summary>
        public static scServiceReqCategory GetSubTreeCategories(string categoryId, ISessionContext sessionContext)
        {
            return Find(GetCategories(sessionContext), categoryId);
        }

        /// <summary>
        /// The ids include the root's own id first, then every descendant in depth-first order.
        /// Empty ids are skipped, and a null tree gives an empty list.
        /// </summary>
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

        /// <summary>
        /// Returns the new RecId. The name is checked before anything is written and stored
        /// trimmed.
        /// </summary>
        public static string InsertCategory(string name, string description, string parentId, TranslationTable translations, ISessionContext sessionContext,
            HttpContext httpContext, Func<object> createAction, ILocalizationController localization)
        {
            CheckName(name);
            var recId = ODB.NewGuid();
            using (var connection = new Connection(sessionContext))
            using (var insert = new Insert(CategoryTable) { Connection = connection })
            {
                // The siblings are read through a separate connection opened by GetCategories.
                var siblings = GetCategories(sessionContext, parentId, out _);
                insert.SetValue("RecId", recId);
                insert.SetValue("Name", name.Trim());
                insert.SetValue("Description", description);
                insert.SetValue("ParentLink_RecID", string.IsNullOrEmpty(parentId) ? null : parentId);
                // The new category goes after its siblings: with sibling orders 0 and 3 it gets 4,
                // and with no siblings it gets 0.
                insert.SetValue("SortOrder", siblings.Count == 0 ? 0 : siblings.Max(c => c.iOrder) + 1);
                insert.SetValue("IsDisabled", false);
                SetModified(insert, sessionContext, true);
                insert.Execute();
            }
            return recId;
        }

        /// <summary>
        /// Changes the name, description and parent but keeps SortOrder, so a moved category keeps
        /// its old number among its new siblings.
        /// </summary>
        public static void UpdateCategory(string categoryId, string name, string description, TranslationTable translations, string parentId, ISessionContext sessionContext,
            HttpContext httpContext, Func<object> createAction, ILocalizationController localization)
        {
            CheckName(name);
            // The ids include categoryId itself, so this refuses both self-parenting and a move
            // under a descendant. An unknown categoryId gives an empty list here and then fails at
            // the update.
            if (!string.IsNullOrEmpty(parentId) && GetAllChildsIds(GetSubTreeCategories(categoryId, sessionContext)).Contains(parentId, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException("A category cannot be placed under itself or one of its subcategories.", nameof(parentId));
            using (var connection = new Connection(sessionContext))
            using (var update = new Update(CategoryTable) { Connection = connection })
            {
                update.SetValue("Name", name.Trim());
                update.SetValue("Description", description);
                update.SetValue("ParentLink_RecID", string.IsNullOrEmpty(parentId) ? null : parentId);
                SetModified(update, sessionContext, false);
                update.AddWhere(r => r.tf["RecId"] == categoryId);
                if (update.Execute() == 0)
                    throw new ArgumentException("Category " + categoryId + " does not exist.", nameof(categoryId));
            }
        }

        /// <summary>
        /// Each category's position in the list becomes its SortOrder, and its strParentId is
        /// written as well. Every row is written on one connection and committed together. An id
        /// with no row changes nothing and raises no error.
        /// </summary>
        public static void UpdateCategoriesOrder(List<scServiceReqCategory> categories, ISessionContext sessionContext, HttpContext httpContext, Func<object> createAction,
            ILocalizationController localization)
        {
            using (var connection = new Connection(sessionContext))
            using (var transaction = connection.StartTransaction())
            {
                for (var i = 0; i < (categories ?? new List<scServiceReqCategory>()).Count; i++)
                {
                    var categoryId = categories[i].strRecId;
                    using (var update = new Update(CategoryTable) { Connection = connection })
                    {
                        update.SetValue("SortOrder", i);
                        update.SetValue("ParentLink_RecID", string.IsNullOrEmpty(categories[i].strParentId) ? null : categories[i].strParentId);
                        update.AddWhere(r => r.tf["RecId"] == categoryId);
                        update.Execute();
                    }
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns false when the category is missing or still has subcategories. Otherwise it
        /// deletes the category's links to offerings, which leaves the offerings themselves, then
        /// deletes the category row, both in one transaction.
        /// </summary>
        public static bool DeleteCategory(string categoryId, ISessionContext sessionContext, HttpContext httpContext, ILocalizationController localization)
        {
            var tree = GetSubTreeCategories(categoryId, sessionContext);
            if (tree == null)
                return false;
            if (tree.lstSubCategories.Count > 0)
                return false;
            using (var connection = new Connection(sessionContext))
            using (var transaction = connection.StartTransaction())
            {
                using (var links = new Delete(TemplateCategoryTable) { Connection = connection })
                {
                    links.AddWhere(r => r.tf["ServiceReqCategoryLink_RecID"] == categoryId);
                    links.Execute();
                }
                using (var delete = new Delete(CategoryTable) { Connection = connection })
                {
                    delete.AddWhere(r => r.tf["RecId"] == categoryId);
                    delete.Execute();
                }
                transaction.Commit();
            }
            return true;
        }

        /// <summary>
        /// Whitespace-only names are rejected as well as null and empty ones.
        /// </summary>
        private static void CheckName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("The category name is empty.", nameof(name));
        }

        /// <summary>
        /// Fills LastModBy and LastModDateTime, and with created also CreatedBy and
        /// CreatedDateTime. The created and modified times are one UTC value.
        /// </summary>
        internal static void SetModified(InsertUpdate command, ISessionContext sessionContext, bool created)
        {
            var now = DateTime.UtcNow;
            if (created)
            {
                command.SetValue("CreatedBy", sessionContext.LoginID());
                command.SetValue("CreatedDateTime", now);
            }
            command.SetValue("LastModBy", sessionContext.LoginID());
            command.SetValue("LastModDateTime", now);
        }

        /// <summary>
        /// Pre-order depth-first: A with children B(C) and D gives A, B, C, D.
        /// </summary>
        private static void Flatten(scServiceReqCategory category, List<scServiceReqCategory> result)
        {
            result.Add(category);
            if (category.lstSubCategories == null)
                return;
            foreach (var child in category.lstSubCategories)
                Flatten(child, result);
        }

        /// <summary>
        /// Returns the first match in depth-first order, comparing ids case-insensitively.
        /// </summary>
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
