/*
 * Thin wrapper that forwards price list reads to the data layer's price controller. Items can be
 * read either by a set of criteria or by a single id, and a null is passed wherever this class
 * names no value.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using DataLayer.Financial;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class PriceController
    {
        public static List<PriceListItem> GetPriceListItems(ISessionContext sessionContext, List<string> recIds, IList<string> currencies, IList<string> categories,
            bool? isRecurring, string searchString, int howMany, bool includeDisabled, bool onlyDefaultRegion)
        {
            // The region list comes from GetRegions, and the second argument is passed as null.
            return DataLayer.Financial.PriceController.GetPriceListItems(sessionContext, recIds, null, GetRegions(onlyDefaultRegion), currencies, categories,
                isRecurring, searchString, howMany, includeDisabled);
        }

        public static PriceListItem GetPriceListItemById(ISessionContext sessionContext, string recId, bool includeDisabled)
        {
            // This by-id read names no region; its second argument is null.
            return DataLayer.Financial.PriceController.GetPriceListItemById(sessionContext, null, recId, includeDisabled);
        }

        private static IList<string> GetRegions(bool onlyDefaultRegion)
        {
            // the prices of the default region only; otherwise no region is named and the data layer reads the default one
            return onlyDefaultRegion ? new List<string> { DataLayer.Financial.PriceController.Default } : null;
        }
    }
}
