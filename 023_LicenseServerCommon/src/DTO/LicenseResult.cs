/*
 * Serializable success flag with an error message text.
 */
using System;

namespace LicenseServerCommon.DTO
{
    [Serializable]
    public class LicenseResult
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }
    }
}
