/*
 * Describes a query over business objects as a serializable tree. It holds the selected fields (or
 * all of them), a root object with linked objects and their join kinds, nested where rules,
 * grouping and ordering, plus Top and Distinct. The XmlAttribute, XmlElement and XmlArrayItem
 * markings shape how XmlSerializer maps it to XML. toJSON gives the same tree as JSON through
 * Json.NET.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DataLayer;
using Newtonsoft.Json;
using MetaDataDefinition.Revisions.R1;

namespace SaaS.WebUI.MetaObject
{
    [Serializable]
    public class ObjectQueryDefinition
    {
        [Serializable]
        public class SelectClass
        {
            [XmlAttribute]
            public bool All { get; set; }

            /// <summary>
            /// Each field is written as a repeated Field element directly inside Select. The list
            /// starts empty, so a new SelectClass can be added to at once.
            /// </summary>
            [XmlElement("Field")]
            public List<FieldClass> Fields { get; set; } = new List<FieldClass>();
        }

        [Serializable]
        public class FieldClass
        {
            [XmlAttribute]
            public string Name { get; set; }

            [XmlAttribute]
            public string As { get; set; }

            [XmlAttribute]
            public string Type { get; set; }

            [XmlAttribute]
            public string Function { get; set; }
        }

        [Serializable]
        public class FromClass
        {
            [XmlAttribute]
            public string Object { get; set; }

            /// <summary>
            /// Has no initializer, so it stays null until something sets or deserializes it.
            /// </summary>
            [XmlElement("Link")]
            public List<FromLinkClass> Links { get; set; }
        }

        [Serializable]
        public class FromLinkClass
        {
            [XmlAttribute]
            public string Object { get; set; }

            [XmlAttribute]
            public string Relation { get; set; }

            [XmlAttribute]
            public string RelationshipName { get; set; }

            [XmlAttribute]
            public string JoinKind { get; set; }

            [XmlAttribute]
            public string As { get; set; }
        }

        [Serializable]
        public class RuleClass
        {
            [XmlAttribute]
            public string Join { get; set; }

            [XmlAttribute]
            public string Field { get; set; }

            [XmlAttribute]
            public string FieldName { get; set; }

            [XmlAttribute]
            public string FieldDisplay { get; set; }

            [XmlAttribute]
            public string As { get; set; }

            [XmlAttribute]
            public string Condition { get; set; }

            /// <summary>
            /// As an XML attribute, the enum is written by its member name.
            /// </summary>
            [XmlAttribute]
            public SearchConditionType ConditionType { get; set; }

            [XmlAttribute]
            public string Value { get; set; }

            [XmlAttribute]
            public string ParamValue { get; set; }

            [XmlAttribute]
            public bool Required { get; set; }

            /// <summary>
            /// Child rules let one rule hold a nested group, so Where forms a tree of any depth.
            /// </summary>
            [XmlElement("Rule")]
            public List<RuleClass> Rules { get; set; }
        }

        [Serializable]
        public class GroupByClass
        {
            [XmlAttribute]
            public string Name { get; set; }

            [XmlAttribute]
            public string As { get; set; }
        }

        [Serializable]
        public class OrderByClass
        {
            [XmlAttribute]
            public string Name { get; set; }

            [XmlAttribute]
            public string Direction { get; set; }
        }

        [XmlAttribute]
        public int Top { get; set; }

        [XmlAttribute]
        public bool Distinct { get; set; }

        /// <summary>
        /// Has no XML marking, so XmlSerializer writes it as a child element rather than an
        /// attribute.
        /// </summary>
        public PasswordFieldBehavior PasswordFieldBehavior { get; set; }

        public SelectClass Select { get; set; }

        public FromClass From { get; set; }

        /// <summary>
        /// Serialized as a Where element holding one Rule element per item. It is null until set.
        /// </summary>
        [XmlArrayItem("Rule")]
        public List<RuleClass> Where { get; set; }

        /// <summary>
        /// The items are written as Field elements, the same element name Select uses for its
        /// fields.
        /// </summary>
        [XmlArrayItem("Field")]
        public List<GroupByClass> GroupBy { get; set; }

        /// <summary>
        /// Starts empty, unlike Where and GroupBy, which stay null until set.
        /// </summary>
        [XmlArrayItem("Field")]
        public List<OrderByClass> OrderBy { get; set; } = new List<OrderByClass>();

        /// <summary>
        /// Json.NET ignores the XML markings, so the JSON uses the property names as declared and
        /// uses Json.NET's default settings.
        /// </summary>
        public string toJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
