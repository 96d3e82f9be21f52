/*
 * Defines the XML-serializable model of a dashboard: a root Dashboard with an Id, a configuration
 * of Option entries and a list of Item widgets. Each item carries its own options, a service name
 * and method, view settings and data series. Dashboard and Item each offer paired XML and JSON
 * round-trip helpers. XML goes through XmlSerializer and follows the Xml* attributes on the
 * fields, while JSON goes through JavaScriptSerializer with a TypeResolver and uses the raw public
 * field names.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using ExtJs;
using MetaDataDefinition;
using SaaS.WebUI.MetaObject;

namespace SaaS.WebUI.Dashboard.Definition
{
    [Serializable()]
    public class DashboardConfiguration
    {
        [XmlArrayItem(ElementName = "Option", Type = typeof(Option))]
        [XmlArray(ElementName = "Options")]
        public List<Option> Options = new List<Option>();
    }


    /// <summary>
    /// The root element is Dashboard with no namespace. Configuration and Items have no
    /// initializer, so a new Dashboard has both null, and because IsNullable is false, a null
    /// member is left out of the XML.
    /// </summary>
    [Serializable()]
    [XmlRoot(ElementName = "Dashboard", Namespace = null, IsNullable = false)]
    public class Dashboard
    {
        [XmlAttribute(AttributeName = "Id")]
        public string Id;

        [XmlElement(ElementName = "Configuration", IsNullable = false, Order = 0)]
        public DashboardConfiguration Configuration;

        /// <summary>
        /// Order = 1 writes Items after Configuration, and each entry becomes an Item element.
        /// </summary>
        [XmlArray(ElementName = "Items", IsNullable = false, Order = 1)]
        [XmlArrayItem(ElementName = "Item", Type = typeof(Item), IsNullable = false)]
        public List<Item> Items;


        public string toJSON()
        {
            return toJSON(this);
        }

        public string toXML()
        {
            return toXML(this);
        }


        /// <summary>
        /// JavaScriptSerializer ignores the Xml* attributes, so the JSON keys are the field names
        /// Id, Configuration and Items rather than XML element names; type information appears only
        /// as far as the TypeResolver supplies it.
        /// </summary>
        public static string toJSON(Dashboard definition)
        {
            JavaScriptSerializer jsSerializer = new JavaScriptSerializer(new TypeResolver());

            return jsSerializer.Serialize(definition);
        }

        public static string toXML(Dashboard definition)
        {
            //Create object serializer
            Type overrideType = definition.GetType();
            // The serializer is built from the runtime type of definition, so a derived instance
            // is written as its own type, and a null definition throws NullReferenceException
            // here.
            XmlSerializer ser = new XmlSerializer(overrideType);

            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", ""); //Eliminate xsi and xsd namespaces

            //Serializing to MemoryStream. MemoryStream.Seek must be called before returning Stream.
            MemoryStream memoryStream = new MemoryStream();
            ser.Serialize(memoryStream, definition, ns);

            // Serialize leaves the stream position at its end; without rewinding, ReadToEnd would
            // return an empty string.
            memoryStream.Seek(0, SeekOrigin.Begin);

            StreamReader reader = new StreamReader(memoryStream);

            return reader.ReadToEnd();
        }

        public static Dashboard fromJSON(string json)
        {
            JavaScriptSerializer jsSerializer = new JavaScriptSerializer(new TypeResolver());

            // Deserialize throws on JSON that does not parse; fields missing from the JSON keep
            // their defaults, which leaves Configuration and Items null.
            return jsSerializer.Deserialize<Dashboard>(json);
        }

        public static Dashboard fromXML(string xml)
        {
            //Create object serializer
            XmlSerializer ser = new XmlSerializer(typeof(Dashboard));

            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", ""); //Eliminate xsi and xsd namespaces

            StringReader stringReader = new StringReader(xml);
            XmlTextReader xmlReader = new XmlTextReader(stringReader);

            // Throws InvalidOperationException if the text is not well-formed XML or its root is
            // not a Dashboard element.
            Dashboard retValue = (Dashboard)ser.Deserialize(xmlReader);

            xmlReader.Close();
            stringReader.Close();

            return retValue;
        }
    }


    [Serializable()]
    [XmlRoot(ElementName = "Item")]
    public class Item
    {
        [XmlAttribute(AttributeName = "Id")]
        public string Id;

        [XmlAttribute(AttributeName = "Type")]
        public string Type;


        /// <summary>
        /// Unlike Dashboard's, Item's members start initialized: a new Item already has an empty
        /// configuration, a service, a default view and an empty series list, and these stay in
        /// place when the XML omits them.
        /// </summary>
        [XmlElement(ElementName = "Configuration")]
        public ItemConfigurationClass Configuration = new ItemConfigurationClass();

        [Serializable()]
        public class ItemConfigurationClass
        {
            [XmlArrayItem(ElementName = "Option", Type = typeof(Option))]
            [XmlArray(ElementName = "Options")]
            public List<Option> Options = new List<Option>();
        }


        /// <summary>
        /// Names a service and a method, written as Name and Method attributes on the Service
        /// element.
        /// </summary>
        [XmlElement(ElementName = "Service")]
        public ServiceClass Service = new ServiceClass();

        [Serializable()]
        public class ServiceClass
        {
            [XmlAttribute()]
            public string Name;

            [XmlAttribute()]
            public string Method;
        }

        [XmlElement(ElementName = "View")]
        public ItemView View = new ItemView();

        /// <summary>
        /// Each series is written as an Item element inside Series, not as SeriesItem.
        /// </summary>
        [XmlArrayItem(ElementName = "Item", Type = typeof(SeriesItem))]
        [XmlArray(ElementName = "Series")]
        public List<SeriesItem> Series = new List<SeriesItem>();


        public string toJSON()
        {
            return toJSON(this);
        }

        public string toXML()
        {
            return toXML(this);
        }


        public static string toJSON(Item definition)
        {
            JavaScriptSerializer jsSerializer = new JavaScriptSerializer(new TypeResolver());

            return jsSerializer.Serialize(definition);
        }

        public static string toXML(Item definition)
        {
            //Create object serializer
            Type overrideType = definition.GetType();
            XmlSerializer ser = new XmlSerializer(overrideType);

            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", ""); //Eliminate xsi and xsd namespaces

            //Serializing to MemoryStream. MemoryStream.Seek must be called before returning Stream.
            MemoryStream memoryStream = new MemoryStream();
            ser.Serialize(memoryStream, definition, ns);

            memoryStream.Seek(0, SeekOrigin.Begin);

            StreamReader reader = new StreamReader(memoryStream);

            return reader.ReadToEnd();
        }

        public static Item fromJSON(string json)
        {
            JavaScriptSerializer jsSerializer = new JavaScriptSerializer(new TypeResolver());

            return jsSerializer.Deserialize<Item>(json);
        }

        public static Item fromXML(string xml)
        {
            //Create object serializer
            XmlSerializer ser = new XmlSerializer(typeof(Item));

            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", ""); //Eliminate xsi and xsd namespaces

            StringReader stringReader = new StringReader(xml);
            XmlTextReader xmlReader = new XmlTextReader(stringReader);

            Item retValue = (Item)ser.Deserialize(xmlReader);

            xmlReader.Close();
            stringReader.Close();

            return retValue;
        }
    }


    /// <summary>
    /// One configurable option. Id, Label, Type, Source, Value and Display are plain string
    /// attributes, and an option may also carry a ValidationList reference (object, field, sort
    /// order) or a LocalList of value and display pairs.
    /// </summary>
    [Serializable()]
    public class Option
    {
        [XmlAttribute()]
        public string Id;

        [XmlAttribute()]
        public string Label;

        [XmlAttribute()]
        public string Type;

        [XmlAttribute()]
        public string Source;

        [XmlAttribute()]
        public string Value;

        [XmlAttribute()]
        public string Display;

        [XmlElement()]
        public XmlAttributeDictionary Style;

        [XmlElement()]
        public XmlAttributeDictionary InteractiveStyle;

        [Serializable()]
        public class ValidationListClass
        {
            [XmlAttribute()]
            public string Object;

            [XmlAttribute()]
            public string Field;

            [XmlAttribute()]
            public string sortOrder;
        }

        [XmlElement()]
        public ValidationListClass ValidationList;


        [Serializable()]
        public class ValueItemList : List<ValueItemClass>
        {
        }

        [Serializable()]
        public class ValueItemClass
        {
            [XmlAttribute()]
            public string Value;

            [XmlAttribute()]
            public string Display;
        }


        /// <summary>
        /// XmlArray() without a name keeps the field name, so entries are written as LocalList/Item
        /// elements with Value and Display attributes.
        /// </summary>
        [XmlArrayItem(ElementName = "Item", Type = typeof(ValueItemClass))]
        [XmlArray()]
        public ValueItemList LocalList;
    }


    [Serializable()]
    public class OptionsList : List<Option>
    {
    }
}
