/*
 * Error entry: an error code with its list of value strings.
 */
using System;

namespace SaaS.SAPShared
{
    public class IctError
    {
        public string ErrorCode { get; set; }

        public string[] Value { get; set; }
    }
}
