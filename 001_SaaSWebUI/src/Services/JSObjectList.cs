/*
 * A list of JSObject whose ToString returns a single JSON array of them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SaaS.WebUI.Services
{
    [Serializable]
    public class JSObjectList : List<JSObject>
    {
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
