using System;

namespace HEAT.WebUI.CustomStore
{
    [Serializable]
    public class CustomStoreInfo
    {
    }
}
