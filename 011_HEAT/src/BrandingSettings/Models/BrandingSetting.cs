/*
 * Serializable styling row: its JSON Definition, the application, role and org unit it applies to,
 * and a CssCacheForProfile dictionary that GetSettings leaves unset.
 */
using System;
using System.Collections.Generic;

namespace HEAT.BrandingSettings.Models
{
    [Serializable]
    public class BrandingSetting
    {
        public string RecId { get; set; }

        public string Definition { get; set; }

        public string StyleApplicationId { get; set; }

        public string RoleId { get; set; }

        public string OrgUnitId { get; set; }

        public Dictionary<string, string> CssCacheForProfile { get; set; }
    }
}
