/*
 * Serializable holder for one custom store's data, of any type.
 */
using System;

namespace HEAT.WebUI.CustomStore
{
    [Serializable]
    public class CustomStoreInfo
    {
        public object Data { get; set; }
    }
}
