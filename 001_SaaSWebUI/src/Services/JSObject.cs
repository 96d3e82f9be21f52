/*
 * A string-keyed dictionary whose ToString returns its JSON form through Json.NET, with a
 * constructor that copies another dictionary.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SaaS.WebUI.Services
{
    [Serializable]
    public class JSObject : Dictionary<string, object>
    {
        public JSObject()
        {
        }

        public JSObject(IDictionary<string, object> values)
            : base(values)
        {
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
