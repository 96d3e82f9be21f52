/*
 * Reads FAQ articles from the FAQ# table with one object query and maps each row to an Article
 * holding RecId, Question and Answer. The connection lives only for the call. LastModDateTime is
 * fetched only to sort by and is not copied into the result.
 */
using System.Collections.Generic;
using DataLayer;
using HEAT.FAQ.Models;
using MetaDataDefinition;

namespace HEAT.FAQ.Controllers
{
    public static class FAQController
    {
        private const string FaqTableRef = "FAQ#";
        private const string PublishedStatus = "Published";

        public static List<Article> GetArticles(ISessionContext sessionContext, int count, bool publishedOnly)
        {
            var articles = new List<Article>();
            using (var connection = new Connection(sessionContext))
            {
                var query = new ObjectQuery(sessionContext) { Connection = connection };
                ObjectTable table = query.AddTable(FaqTableRef);
                ObjectField recId = query.AddField(table.TableKey, "RecId");
                ObjectField question = query.AddField(table.TableKey, "Question");
                ObjectField answer = query.AddField(table.TableKey, "Answer");
                ObjectField lastModified = query.AddField(table.TableKey, "LastModDateTime");
                // Without publishedOnly every status is returned, not just rows whose Status
                // equals Published.
                if (publishedOnly)
                {
                    query.AddWhere(r => r.of[table, "Status"] == PublishedStatus);
                }
                // Zero or a negative count leaves Top unset, so all matching rows are returned;
                // e.g. count 5 caps the list at five.
                if (count > 0)
                {
                    query.Top = count;
                }
                query.AddOrderBy(r => r.of[lastModified], OrderByDirection.Descending, true);

                foreach (Record r in query)
                {
                    articles.Add(new Article
                    {
                        RecId = r.of[recId].GetString(),
                        Question = r.of[question].GetString(),
                        Answer = r.of[answer].GetString()
                    });
                }
            }
            return articles;
        }
    }
}
