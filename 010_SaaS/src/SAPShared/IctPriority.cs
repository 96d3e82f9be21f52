/*
 * Priority code with its description, as listed by GetPossibleValues.
 */
using System;

namespace SaaS.SAPShared
{
    public class IctPriority
    {
        public string Priority { get; set; }

        public string Description { get; set; }
    }
}
