/*
 * Returns store info keyed by type for the requested store types.
 */
using System.Collections.Generic;

namespace HEAT.WebUI.CustomStore
{
    public interface ICustomStoreProvider
    {
        Dictionary<CustomStoreType, CustomStoreInfo> GetCustomListsInfo(List<CustomStoreType> types);
    }
}
