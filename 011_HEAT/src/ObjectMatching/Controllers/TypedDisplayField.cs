/*
 * Holds a field reference, its display name and its data type, all as plain settable strings.
 */
using System;

namespace HEAT.ObjectMatching.Controllers
{
    public class TypedDisplayField
    {
        public string FieldRef { get; set; }

        public string DisplayName { get; set; }

        public string DataType { get; set; }
    }
}
