/*
 * Defines the classes that XmlSerializer maps to and from block configuration and scenario XML. A
 * BlockConfig wraps a block definition: its properties hold groups of params, and each param has
 * its own values and metadata. A scenario holds blocks, and each block's exits carry links that
 * name other blocks by id. Fields marked XmlAttribute map to attributes, and the other fields map
 * to child elements named after the field. Arrays marked XmlElement map to repeated sibling
 * elements with no wrapper element around them.
 */
using System;
using System.Web;
using System.Xml.Serialization;

namespace SaaS.WebUI.BPE
{
     /// <summary>
     /// None of the three fields has an XML attribute, so XmlSerializer writes each one as a child
     /// element named after the field, and XML nests the block definition.
     /// </summary>
     [Serializable]
    public class BlockConfig
    {
        public string Type;
        public string Version;
        public block XML;
    }

    /// <summary>
    /// When this class is serialized as the root, the element name comes from the class name, so
    /// the lowercase name matches a block element.
    /// </summary>
    public class block
    {
        [XmlAttribute]
        public string name;

        [XmlElement]
        public  ConfigProperties blockproperties;
    }

    public class ConfigProperties
    {
        [XmlElement]
        public ConfigProperty[] property;
    }

    public class ConfigProperty
    {
       
        [XmlAttribute]
        public string name;

        /// <summary>
        /// multiple is kept as raw attribute text, and nothing here turns it into a boolean.
        /// </summary>
        [XmlAttribute]
        public string multiple;

        [XmlElement]
        public  ConfigGroup[] group;
    }

    public class ConfigGroup
    {
         [XmlElement]
        public  ConfigParam[] param;
    }

    public class ConfigParam
    {
         /// <summary>
         /// name, type, input and required are all free attribute text that this class neither
         /// checks nor parses.
         /// </summary>
         [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string type;
        [XmlAttribute]
        public string input;
        [XmlAttribute]
        public string required;
        /// <summary>
        /// Each entry becomes its own value element, so one param can carry several values.
        /// </summary>
        [XmlElement]
        public  string[] value;
         [XmlElement]
        public  ConfigMetadata[] metadata;
    }

    public class ConfigValue
    {
         [XmlAttribute]
        public string name;
    }

    public class ConfigMetadata
    {
        /// <summary>
        /// wsURL and wsRequest are kept as strings exactly as read, and no request is made from
        /// here.
        /// </summary>
        [XmlAttribute]
        public string wsURL;
        [XmlAttribute]
        public string wsRequest;
        [XmlAttribute]
        public string name;
    }

    /// <summary>
    /// context wraps a single value string, while blocks wraps the repeated block elements.
    /// </summary>
    public class scenario
    {
         [XmlElement]
        public string id;

         [XmlElement]
        public string title;

        [XmlElement]
        public XMLBlocks blocks;

        [XmlElement]
        public XMLContext context;
    }

    public class XMLBlocks
    {
        [XmlElement]
        public XMLBlock[] block;
    }

    public class XMLContext
    {
        [XmlElement]
        public string value;
    }

    public class XMLBlock
    {
         [XmlElement]
        public string id;

         [XmlElement]
        public string type;

         [XmlElement]
        public string title;

        [XmlElement]
        public XMLblockProperties blockProperties;

         /// <summary>
         /// Each exit's links name their target through blockId.
         /// </summary>
         [XmlElement]
        public XMLblockExits exits;
    }

    public class XMLblockExits
    {
        [XmlElement]
        public XMLblockExit[] exit;
    }

    public class XMLblockExit
    {
         [XmlElement]
        public string title;
         [XmlElement]
        public string id;

        [XmlElement]
        public XMLExitLinks links;
    }

    public class XMLExitLinks
    {
        [XmlElement]
        public XMLExitLink[] link;
    }

    public class XMLExitLink
    {
         /// <summary>
         /// blockId is plain text, and the serializer does not check that a block with that id
         /// exists.
         /// </summary>
         [XmlElement]
        public string blockId;

         [XmlElement]
        public string id;
    }

    public class XMLblockProperties
    {
        [XmlElement]
        public XMLblockProperty[] property;
    }

    public class XMLblockProperty
    {
         [XmlElement]
        public string name;

         /// <summary>
         /// groups adds a wrapper element around the repeated group elements, unlike
         /// ConfigProperty, whose group elements sit directly under property.
         /// </summary>
         [XmlElement]
        public XMLPropertyGroups groups;
    }

    public class XMLPropertyGroups
    {
        [XmlElement]
        public XMLPropertyGroup[] group;
    }

    public class XMLPropertyGroup
    {
        [XmlElement]
        public XMLGroupParams[] param;
    }

    /// <summary>
    /// name and value are child elements here, whereas ConfigParam holds its name as an attribute.
    /// </summary>
    public class XMLGroupParams
    {
         [XmlElement]
        public string name;

         [XmlElement]
        public string value;
    }

    public class  XMLWorkflowType
    {
         [XmlElement]
        public string Name;

        [XmlElement]
        public string DisplayName;

        [XmlElement]
        public string Description;

        [XmlElement]
        public string ObjectType;        
    }

    /// <summary>
    /// Each QuickAction field becomes one repeated QuickAction element.
    /// </summary>
    public class XMLQuickActions
    {
        [XmlElement]
        public XMLQuickAction[] QuickAction;
    }

    public class XMLQuickAction
    {
        [XmlElement]
        public string Id;

        [XmlElement]
        public string ObjectId;

        [XmlElement]
        public string Name;

        [XmlElement]
        public string Definition;

        [XmlElement]
        public string ActionType;

        [XmlElement]
        public string GroupName;   
    }


}
