/*
 * Describes one chart series: an Id and Name, an object query, the fields used for labels and
 * values, a renderer and click behaviour.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using MetaDataDefinition;
using SaaS.WebUI.MetaObject;

namespace SaaS.WebUI.Dashboard.Definition
{
    [Serializable()]
    public class SeriesItem
    {
        public SeriesItem()
        {
        }

        [XmlAttribute()]
        public string Id;

        [XmlAttribute()]
        public string Name;

        [Serializable()]
        public class ItemConfigurationClass
        {
            [XmlArrayItem(ElementName = "Option", Type = typeof(Option), IsNullable = false)]
            [XmlArray(ElementName = "Options", IsNullable = false)]
            public List<Option> Options = new List<Option>();
        }

        [Serializable()]
        public class ServiceClass
        {
            [XmlAttribute()]
            public string Name;

            [XmlAttribute()]
            public string Method;
        }

        [XmlElement(ElementName = "Query")]
        public ObjectQueryDefinition Query;

        /// <summary>
        /// LabelField and ValueField default to Label and Value and are written as attributes.
        /// </summary>
        [XmlAttribute()]
        public string LabelField = "Label";
        [XmlAttribute()]
        public string ValueField = "Value";

        [XmlElement(ElementName = "Renderer")]
        public ItemView.RendererClass Renderer = new ItemView.RendererClass { Id = "RollOver" };

        /// <summary>
        /// A new OnClick has both NavigateObject and DrillDown null, so neither action is
        /// configured until one is set.
        /// </summary>
        [XmlElement(ElementName = "OnClick")]
        public OnClick OnClick = new OnClick();
    }
}
