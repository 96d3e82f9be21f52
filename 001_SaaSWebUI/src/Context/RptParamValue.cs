/*
 * One serializable report parameter holding a single Value, a Values list and flags; the client
 * conversion leaves out IsHidden parameters.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.Context
{
    [Serializable]
    public class RptParamValue
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public List<string> Values { get; set; }

        public bool IsMultivalue { get; set; }

        public bool IsHidden { get; set; }

        public bool IsPrimaryKey { get; set; }
    }
}
