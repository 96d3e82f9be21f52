/*
 * Serializable container for a list of link field configurations and a list of access items, both
 * starting empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace HEAT.ServiceCatalog.Models.Access
{
    [Serializable]
    public class AccessItemsBundle
    {
        public List<AccessConfiguration> LinkFields { get; set; } = new List<AccessConfiguration>();

        public List<AccessItem> AccessItems { get; set; } = new List<AccessItem>();
    }
}
