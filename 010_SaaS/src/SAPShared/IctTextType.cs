/*
 * Text type code with its description, as listed by GetPossibleValues.
 */
using System;

namespace SaaS.SAPShared
{
    public class IctTextType
    {
        public string TextType { get; set; }

        public string Description { get; set; }
    }
}
