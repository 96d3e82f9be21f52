/*
 * Plain serializable shapes for a portal layout: columns holding sized item references, layout
 * plugins, and items that pair an extConfig dictionary with an Item definition.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using ExtJs;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.Dashboard.src;
using SaaS.WebUI.MetaObject;

namespace SaaS.WebUI.Dashboard.Definition
{
    [System.Serializable]
    public class ExtLayoutColumn
    {
        public string type;
        public string columnWidth;

        public List<ExtColumnItem> items;

        /// <summary>
        /// height is an int and heightPercent a string, so a column item can carry a fixed height
        /// and a percentage side by side.
        /// </summary>
        public class ExtColumnItem
        {
            public string id;
            public int height;
            public string heightPercent;
        }


    }

    [System.Serializable]
    public class ExtLayoutPlugin
    {
        public string type;
        public string height;
        public string script;
        public XmlSerializableDictionary<string, object> extConfig;
    }
    [System.Serializable]
    public class ExtItem
    {
        public XmlSerializableDictionary<string, object> extConfig;
        public Item flexConfig;
    }
}
