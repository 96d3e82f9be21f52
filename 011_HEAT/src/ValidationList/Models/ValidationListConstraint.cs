/*
 * A field name and value that MakeQuery turns into an equality filter.
 */
using System;

namespace HEAT.ValidationList.Models
{
    [Serializable]
    public class ValidationListConstraint
    {
        public string queryFieldName { get; set; }

        public string value { get; set; }
    }
}
