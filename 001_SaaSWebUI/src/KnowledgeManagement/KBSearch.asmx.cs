/*
 * Builds a tree of knowledge records for a script-callable web method. The tree has categories
 * under a root, subcategories under categories and articles under subcategories. One pass over the
 * query reads each record's id, title and category fields. Two dictionaries, keyed by the valid
 * category and subcategory ids, let each record find or create its parent nodes as it goes. A
 * separate static helper strips escaped HTML tags and entities from text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Services;
using System.Web.Services;
using System.Web.UI;
using DataLayer;
using SaaS.WebUI.Services;

namespace SaaS.WebUI.KnowledgeManagement
{
    [ToolboxItem(false)]
    [ScriptService]
    public class KBSearch : AppWebService
    {
        private const int WORDS_AROUND_HITS = 3;

        private string lastErrorMsg = String.Empty;
        public KBSearch() { }
        public KBSearch(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }
        /// <summary>
        /// The regex removes escaped tags with a word name, an optional leading slash and an
        /// optional trailing slash, so "&amp;lt;b&amp;gt;Hi&amp;lt;/b&amp;gt;" becomes "Hi". The
        /// chained replacements then turn escaped ampersands and spaces back into characters and
        /// drop break and paragraph markup.
        /// </summary>
        private static string ClearHtml(string s)
        {
            Regex HtmlRegex = new Regex(@"\&lt;/?\w+/?\&gt;");
			
            s = HtmlRegex.Replace(s, String.Empty).Replace("&amp;", "&").Replace("&nbsp;", " ").Replace("&amp;nbsp;", String.Empty).
                Replace("&lt;BR&gt;", String.Empty).
                Replace("BR&gt;", String.Empty).
                Replace("<P>", String.Empty).
                Replace("</P>", String.Empty);
            return s;
        }
        #region KB Object link
        [WebMethod(Description = "Return top topics list")]
        public GenericResult GetKBObjectLinkTree()
        {
            SessionAssert();
            TreeItem root = new TreeItem();
            // The result holds the root node by reference, so it returns the tree filled in below
            // even though it is built before the query runs.
            GenericResult result = new GenericResult()
            {
                Code = 0,
                Data = new object[] { root }
            };

            root.Id = "root";
            root.Name = "";

            using (IConnection connection = new Connection(SessionContext))
            {
				var q = new ObjectQuery(SessionContext);
				q.Connection = connection;
				q.AddTable("FRS_Knowledge#");
				q.AddFields("FRS_Knowledge", new string[] { "RecId", "Title", "Category", "SubCategory", "Category_Valid", "SubCategory_Valid" });
                Dictionary<string, TreeItem> categories = new Dictionary<string,TreeItem>();
                Dictionary<string, TreeItem> subCategories = new Dictionary<string, TreeItem>();

                foreach (Record r in q)
                {
                    String subCategoryId = r.of["FRS_Knowledge", "SubCategory_Valid"].GetString();
                    String categoryId = r.of["FRS_Knowledge", "Category_Valid"].GetString();

                    // Subcategories are looked up by their own id alone. A subcategory id already
                    // seen under one category keeps collecting later articles in the node first
                    // created for it.
                    if(subCategories.ContainsKey(subCategoryId)) 
                    {
                        subCategories[subCategoryId].appendChild(CreateArticle(r));
                    }
                    else if(categories.ContainsKey(categoryId))
                    {
                        // The category exists but this subcategory is new: create it, register it,
                        // attach it under its category, then add the article.
                        var subCategory = CreateSubCategory(r);
                        subCategories.Add(subCategoryId, subCategory);
                        categories[categoryId].appendChild(subCategory);
                        subCategories[subCategoryId].appendChild(CreateArticle(r));
                    }
                    else
                    {
                        // This is the first record of an unseen category, so category, subcategory
                        // and article are created together. For example, a record with
                        // Category_Valid A, SubCategory_Valid A1 and RecId 1 yields root > A > A1
                        // > 1.
                        var category = CreateCategory(r);
                        categories.Add(categoryId, category);
                        root.appendChild(category);

                        var subCategory = CreateSubCategory(r);
                        subCategories.Add(subCategoryId, subCategory);
                        category.appendChild(subCategory);

                        subCategory.appendChild(CreateArticle(r));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Node ids come from the valid-value fields and display names from the plain fields. The
        /// same record fields are read again in the other two builders.
        /// </summary>
        private TreeItem CreateCategory(Record r)
        {
            return new TreeItem()
            {
                Id = (string)r.of["FRS_Knowledge", "Category_Valid"],
                Name = (string)r.of["FRS_Knowledge", "Category"]
            };
        }

        private TreeItem CreateSubCategory(Record r)
        {
            return new TreeItem()
            {
                Id = (string) r.of["FRS_Knowledge", "SubCategory_Valid"],
                Name = (string)r.of["FRS_Knowledge", "SubCategory"]
            };
        }

        private TreeItem CreateArticle(Record r)
        {
            return new TreeItem()
            {
                Id = (string)r.of["FRS_Knowledge", "RecId"],
                Name = (string)r.of["FRS_Knowledge", "Title"]
            };
        }
        #endregion


    }
}
