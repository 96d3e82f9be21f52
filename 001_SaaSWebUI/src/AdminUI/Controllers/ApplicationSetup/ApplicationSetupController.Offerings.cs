/*
 * Loads request offerings with their categories in one left-outer-join query. The query returns
 * one row per offering-category pair, and the loader folds those rows into one object per
 * offering.
 */
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    static partial class ApplicationSetupController
    {
        private const string OfferingTableRef = "ServiceReqTemplate#";
        private const string OfferingCategoryTableRef = "ServiceReqCategory#";

        /// <summary>
        /// The dictionary removes duplicate offerings by RecId, while the list keeps them in the
        /// order they first appear. An offering with two categories arrives as two rows and comes
        /// out as one object with two RelatedCategories.
        /// </summary>
        private static List<RequestOfferingWithCategories> LoadRequestOfferingsList(ISessionContext ctx)
        {
            var offerings = new Dictionary<string, RequestOfferingWithCategories>();
            var result = new List<RequestOfferingWithCategories>();
            using (var conn = new Connection(ctx))
            {
                var query = new ObjectQuery(ctx) { Connection = conn };
                var offeringTable = query.AddTable(OfferingTableRef);
                query.AddFields(offeringTable.TableKey, "RecId", "Name", "Description", "Status", "Icon", "ServiceLink_RecID");
                var categoryTable = query.AddRelatedTable("ServiceReqCategory", OfferingCategoryTableRef, offeringTable, string.Empty, QueryJoinKind.LeftOuter);
                query.AddFields(categoryTable.TableKey, "RecId", "Name", "Description", "Icon");

                foreach (Record r in query)
                {
                    var recId = r.of[offeringTable, "RecId"].FetchString();
                    // Rows without an offering RecId cannot be keyed and are skipped.
                    if (string.IsNullOrEmpty(recId))
                    {
                        continue;
                    }
                    RequestOfferingWithCategories offering;
                    if (!offerings.TryGetValue(recId, out offering))
                    {
                        offering = new RequestOfferingWithCategories
                        {
                            RecId = recId,
                            title = r.of[offeringTable, "Name"].FetchString(),
                            Description = r.of[offeringTable, "Description"].FetchString(),
                            Status = r.of[offeringTable, "Status"].FetchString(),
                            IconName = r.of[offeringTable, "Icon"].FetchString(),
                            ServiceId = r.of[offeringTable, "ServiceLink_RecID"].FetchString()
                        };
                        // ServiceProvided is true only when the offering links to a service id.
                        offering.ServiceProvided = !string.IsNullOrEmpty(offering.ServiceId);
                        offerings.Add(recId, offering);
                        result.Add(offering);
                    }

                    // Because of the left join, an offering without categories yields a row with
                    // an empty category id. That offering is kept with no categories added.
                    var categoryId = r.of[categoryTable, "RecId"].FetchString();
                    if (!string.IsNullOrEmpty(categoryId))
                    {
                        offering.RelatedCategories.Add(new RequestCategoryBase
                        {
                            RecId = categoryId,
                            title = r.of[categoryTable, "Name"].FetchString(),
                            Description = r.of[categoryTable, "Description"].FetchString(),
                            IconName = r.of[categoryTable, "Icon"].FetchString()
                        });
                    }
                }
            }
            return result;
        }
    }
}
