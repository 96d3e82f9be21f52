/*
 * Name and value pair listed among the possible additional-info values.
 */
using System;

namespace SaaS.SAPShared
{
    public class IctAdditionalInfoValue
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}
