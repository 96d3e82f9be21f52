/*
 * Serializable key naming an object type, object name and property, together with its English
 * text, as passed to translation calls.
 */
using System;

namespace HEAT.ObjectMatching.Localization
{
    [Serializable]
    public class PropertySpecifier
    {
        public string ObjectType { get; set; }

        public string ObjectName { get; set; }

        public string PropertyName { get; set; }

        public string English { get; set; }
    }
}
