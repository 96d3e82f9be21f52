/*
 * Describes the click behaviour of a series. It can navigate to an object with a filter of query
 * rules, or drill down into an object with a list of field and type pairs, and either member may
 * be null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using MetaDataDefinition;

namespace SaaS.WebUI.Dashboard.Definition
{
    [Serializable]
    public class OnClick
    {
        /// <summary>
        /// IsNullable true makes a null member appear in XML as an element marked xsi:nil instead
        /// of being left out.
        /// </summary>
        [XmlElement(ElementName = "NavigateObject", IsNullable = true)]
        public NavigateObjectClass NavigateObject;

        [XmlElement(ElementName = "DrillDown", IsNullable = true)]
        public DrillDownClass DrillDown;

        [Serializable]
        public class NavigateObjectClass
        {
            [XmlAttribute]
            public string Object;

            [XmlArrayItem(ElementName = "Rule", Type = typeof(global::SaaS.WebUI.MetaObject.ObjectQueryDefinition.RuleClass), IsNullable = true)]
            [XmlArray(ElementName = "Filter", IsNullable = true)]
            public List<global::SaaS.WebUI.MetaObject.ObjectQueryDefinition.RuleClass> Filter = new List<global::SaaS.WebUI.MetaObject.ObjectQueryDefinition.RuleClass>();
        }

        [Serializable]
        public class DrillDownClass
        {
            [XmlAttribute]
            public string Object;

            /// <summary>
            /// Filter starts as an empty list, so a new DrillDown writes an empty Filter element
            /// until Value entries are added.
            /// </summary>
            [XmlArrayItem(ElementName = "Value", Type = typeof(ValueMapClass), IsNullable = true)]
            [XmlArray(ElementName = "Filter", IsNullable = true)]
            public List<ValueMapClass> Filter = new List<ValueMapClass>();
        }

        [Serializable]
        public class ValueMapClass
        {
            [XmlAttribute]
            public string Field;

            [XmlAttribute]
            public string Type;
        }
    }
}
