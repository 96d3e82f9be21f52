/*
 * Text statement of one type; GetText joins its lines with Environment.NewLine and gives an empty
 * string when Texts is null.
 */
using System;

namespace SaaS.SAPShared
{
    public class IctIncidentStatement
    {
        public string TextType { get; set; }

        public string[] Texts { get; set; }

        public string GetText()
        {
            return Texts == null ? string.Empty : string.Join(Environment.NewLine, Texts);
        }
    }
}
