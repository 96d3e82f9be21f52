/*
 * Response for GetPossibleValues, listing priorities, additional-info name and value pairs, and
 * text types.
 */
using System;

namespace SaaS.SAPShared
{
    public class GetPossibleValuesResponse
    {
        public IctPriority[] Priorities { get; set; }

        public IctAdditionalInfoValue[] AdditionalInfoValues { get; set; }

        public IctTextType[] TextTypes { get; set; }
    }
}
