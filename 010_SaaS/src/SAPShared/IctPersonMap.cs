/*
 * Pairs an internal PersonId with its external PersonIdExt.
 */
using System;

namespace SaaS.SAPShared
{
    public class IctPersonMap
    {
        public string PersonId { get; set; }

        public string PersonIdExt { get; set; }
    }
}
