/*
 * Serializable bundle record with a name, a display name and an add-on flag.
 */
using System;

namespace LicenseServerCommon.DTO
{
    [Serializable]
    public class LicenseBundle
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool IsAddOnModule { get; set; }
    }
}
