using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using Newtonsoft.Json;

namespace SaaS.WebUI.Context
{
    [Serializable]
    public class RptParamValues
    {
        public List<RptParamValue> ParamValues { get; set; } = new List<RptParamValue>();

        public static RptParamValues ToRptParamValues(string parameterValues, bool includeHidden = false)
        {
            if (string.IsNullOrEmpty(parameterValues))
            {
                // a report saved without values has none: its callers test for null
                return null;
            }

            // hidden values stay: the callers skip a parameter by its value's IsHidden (ConvertParamToClient leaves them out for the client)
            return JsonConvert.DeserializeObject<RptParamValues>(parameterValues) ?? new RptParamValues();
        }

        public static string ConvertParamToClient(string parameterValues, ISessionContext sessionContext)
        {
            return ConvertParamToClient(ToRptParamValues(parameterValues, true), sessionContext);
        }

        public static string ConvertParamToClient(RptParamValues parameterValues, ISessionContext sessionContext)
        {
            if (parameterValues == null)
            {
                return string.Empty;
            }

            var visible = new RptParamValues
            {
                ParamValues = (parameterValues.ParamValues ?? new List<RptParamValue>()).Where(p => !p.IsHidden).ToList()
            };
            return JsonConvert.SerializeObject(visible);
        }
    }
}
