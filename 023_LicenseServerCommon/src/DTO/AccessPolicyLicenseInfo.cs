/*
 * Serializable bundle name with an array of allowed add-on names.
 */
using System;

namespace LicenseServerCommon.DTO
{
    [Serializable]
    public class AccessPolicyLicenseInfo
    {
        public string BundleName { get; set; }

        public string[] AllowedAddOns { get; set; }
    }
}
