/*
 * Convenience overload of GetPriceListItems that takes only the context and fills the other
 * arguments with seven nulls, int.MaxValue and false.
 */
using System.Collections.Generic;

namespace DataLayer.Financial
{
    public partial class PriceController
    {
        public static List<PriceListItem> GetPriceListItems(ISessionContext context)
        {
            return GetPriceListItems(context, null, null, null, null, null, null, null, int.MaxValue, false);
        }
    }
}
