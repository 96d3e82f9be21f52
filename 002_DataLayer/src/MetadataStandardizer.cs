using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JsonReadWrite;
using MetaDataDefinition.Revisions.R1;
using Newtonsoft.Json.Linq;
using SaaS.Shared.Extensions;
using SaaS.StandardizedMetadata;

namespace DataLayer
{
    public class MetadataStandardizer
    {
        /// <summary>
        /// Gets or sets the native object.
        /// </summary>
        /// <value>
        /// The native object.
        /// </value>
        private object Metadata { get; set; }

        /// <summary>
        /// Gets or sets the XElement name stack.
        /// </summary>
        /// <value>
        /// The XElement name stack.
        /// </value>
        private Stack<string> XElementName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this node is an ordered list.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is ordered; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>
        /// Stack so that children can pass this information
        /// backwards to their parents.
        /// </remarks>
        private Stack<bool> IsOrdered { get; set; }


        /// <summary>
        /// Gets or sets the identity field for the list.
        /// </summary>
        /// <value>
        /// The identity field.
        /// </value>
        private Stack<AbstractFieldInfo> IdentityField { get; set; }

        /// <summary>
        /// Gets or sets the type of the aggregate.
        /// </summary>
        /// <value>
        /// The type of the aggregate.
        /// </value>
        private Stack<AggregateType> AggregateTypes { get; set; }


        /// <summary>
        /// Gets or sets definition table ref for a new (non-aggregate) template block.
        /// </summary>
        /// <value>
        /// The definition table ref.
        /// </value>
        private string DefinitionTableRef { get; set; }

        /// <summary>
        /// Gets or sets the session context.
        /// </summary>
        /// <value>
        /// The session context.
        /// </value>
        private ISessionContext SessionContext { get; set; }

        private MetadataStandardizer()
        {
            XElementName = new Stack<string>();
            IsOrdered = new Stack<bool>();
            IdentityField = new Stack<AbstractFieldInfo>();
            AggregateTypes = new Stack<AggregateType>();
        }

        private MetadataStandardizer(ISessionContext sessionContext) : this()
        {
            SessionContext = sessionContext;
        }

        /// <summary>
        /// Converts a native (MetaDataDefinition) object to standardized XML.
        /// </summary>
        /// <param name="metadata">The metadata.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">Metadata identifier (Id)</exception>
        public static XElement NativeToStandard(object metadata)
        {
            var standardizer = new MetadataStandardizer {Metadata = metadata};
            standardizer.XElementName.Push(null);
            standardizer.IsOrdered.Push(false);
            standardizer.IdentityField.Push(null);

            var tree = AccessorNode.ToAccessorTree(metadata);
            if (tree.Id == null) throw new ArgumentNullException("Metadata identifier (Id)");

            var root = new XElement(MetadataTypeExtensions.ToMetadataType(tree.ClrType).Name()).Id(tree.Id.ToString());
            var children = standardizer.StandardizeChildren(tree);
            if (children != null) root.Add(children);
            root.ClrType(metadata.GetType());

            var objectTypeField = AccessorNode.GetOrAddFirstObjectTypeFieldAttribute(tree.ClrType);

            if (objectTypeField != null)
            {
                object objectType = objectTypeField.GetValue(metadata);

                if (objectType != null)
                    root.ObjectType(objectType.ToString());
            }
            return root;
        }

        /// <summary>
        /// Converts any resolvable native object to standardized XML.
        /// </summary>
        /// <param name="obj">The metadata.</param>
        /// <param name="rootName">Name of the root node (if 'Id' is not resolvable)</param>
        /// <param name="aggType">Type of the aggregate</param>
        /// <param name="objectType">Type of the object</param>
        /// <returns></returns>
        public static XElement NativeToStandardAnyObject(object obj, string rootName, 
            AggregateType aggType = AggregateType.none, string objectType = "")
        {
            var standardizer = new MetadataStandardizer { Metadata = obj };
            standardizer.XElementName.Push(null);
            standardizer.IsOrdered.Push(false);
            standardizer.IdentityField.Push(null);

            var tree = AccessorNode.ToAccessorTree(obj);

            var root = new XElement(rootName);
            root.AggregateType(aggType);
            root.ClrType(obj.GetType());


            if (tree.Id != null) root.Id(tree.Id.ToString());
            var children = standardizer.StandardizeChildren(tree);
            if (children != null) root.Add(children);

            if (!String.IsNullOrEmpty(objectType))
                root.ObjectType(objectType);

            return root;
        }

        /// <summary>
        /// Standardizes the children of the owning node.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns></returns>
        private IEnumerable<XElement> StandardizeChildren(AccessorNode node)
        {
            // Recursive algorithm.

            try
            {
                if (node.Children != null)
                {
                    // Standardize this node's child accessors.
                    return node.Children.Select(StandardizeNode);
                }
                // Return an empty enumeration indicating no children.
                return Enumerable.Empty<XElement>();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Standardizes a node.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns></returns>
        private XElement StandardizeNode(AccessorNode node)
        {
            // Recursive algorithm.

            object obj = null;
            try
            {
                obj = node.GetValueFromRoot(Metadata);
            }
            catch (Exception)
            {
                return null;
            }

            if (obj != null)
            {
                // Work on the first object type for the definition table
                var objectTypeField = AccessorNode.GetOrAddFirstObjectTypeFieldAttribute(node.ClrType);
                if (objectTypeField != null && DefinitionTableRef == null)
                {
                    object objectTypeValue = objectTypeField.GetValue(obj);

                    if (objectTypeValue != null)
                        DefinitionTableRef = objectTypeValue.ToString();
                }
            }


            XElement element = null;

            if (node is FieldAccessorNode)
            {
                // Field, set element name, pop from stack.
                var nodef = (FieldAccessorNode)node;
                string name = XElementName.Peek() ?? GetXElementName(nodef);
                element = BuildXElement(node, name);

                // Add the clr name for future de-serializer use.
                if (name != nodef.FieldInfo.Name)
                    element.ClrName(((FieldAccessorNode)node).FieldInfo.Name);

            }
            else if (node is IndexerAccessorNode)
            {
                // Indexer. Set element name from stack if at the head of children for a list, otherwise to index/id.
                var nodei = (IndexerAccessorNode)node;
                
                if (IsOrdered.Peek())
                {
                    if (nodei is ListItemAccessorByIdentity)
                    {
                        // Entity list which has an identity field.
                        var nodeActual = (ListItemAccessorByIdentity)nodei;

                        var identityField = IdentityField.Peek();
                        // ReSharper disable once PossibleNullReferenceException
                        string id = identityField == null || obj == null ? null : identityField.GetValue(obj).ToString();

                        element = BuildXElement(node, XElementName.Peek()).Id(id).Index(nodeActual.Index.ToString());
                    }
                    else
                    {
                        element = BuildXElement(node, XElementName.Peek()).Index(nodei.Key.ToString());
                    }
                }
                else
                {
                    var parentType = node.Parent.FieldType;
                    // Note: If this is an attribute, the CLR type is a string
                    // so we will get to this point.
                    if (parentType == FieldType.Dictionary ||
                        parentType == FieldType.EntitySet)
                    {
                        element = BuildXElement(node, XElementName.Peek()).Id(nodei.Key.ToString());
                    }
                    else
                    {
                        // Default case
                        element = BuildXElement(node, XElementName.Peek());
                    }
                }
            }

            if (element == null) throw new NotImplementedException();

            // Work on the first object type for the definition table
            if (obj != null)
            {
                var objectTypeField = AccessorNode.GetOrAddFirstObjectTypeFieldAttribute(node.ClrType);

                if (objectTypeField != null)
                {
                    object objectType = objectTypeField.GetValue(obj);

                    if (objectType != null)
                        element.ObjectType(objectType.ToString());
                }

                var displayTypeField = AccessorNode.GetOrAddFirstDisplayTypeFieldAttribute(node.ClrType);

                if (displayTypeField != null)
                {
                    object displayName = displayTypeField.GetValue(obj);

                    if (displayName != null)
                        element.DisplayName(displayName.ToString());
                }

                //If we find an expression metadata that means we need to call a special parsing function.
                if (typeof(ExpressionMetaData).Equals(node.ClrType))
                {
                    element.ClrType(typeof (ExpressionMetaData));
                    element.ObjectType(DefinitionTableRef);

                    var literalNode = ((ExpressionMetaData)obj).Tree as ExpressionMetaData.LiteralNode;
                    if (literalNode != null && literalNode.Value != null)
                        element.ExpressionLiteralType(literalNode.Value.GetType());
                }
            }
            return element;
        }

        /// <summary>
        /// Builds the XML node
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        private XElement BuildXElement(AccessorNode node, string name)
        {
            XElement element = new XElement(name);

            object value = node.GetValueFromRoot(Metadata);

            if (value == null)
            {

                if (!AccessorNode.IsLeafNodeType(node.ClrType) || typeof(string).Equals(node.ClrType))
                {
                    element.Null(true);

                    if (node.FieldType == FieldType.Object)
                        element.ClrType(node.ClrType);
                }
            }

            else if (AccessorNode.IsLeafNodeType(node.ClrType))
            {
                var clrType = value.GetType();
                element.ClrType(clrType);
                // NOTE: Strings containing line breaks, tabs or a CDATA terminator are escaped
                // and written as CDATA blocks; otherwise the element body is filled in directly.
                if (clrType == typeof(string))
                {
                    //[\n] => [&#x10;]
                    //[\r] => [&#x13;]
                    //[\t] => [&#x9;]
                    //[]]>] => [&#93;&#93;&gt;]
                    string s = (string)value;
                    bool escaped = false;
                    if (s.Contains("\n"))
                    {
                        s = s.Replace("\n", "&#x10;");
                        escaped = true;
                    }

                    if (s.Contains("\r"))
                    {
                        s = s.Replace("\r", "&#x13;");
                        escaped = true;
                    }

                    if (s.Contains("\t"))
                    {
                        s = s.Replace("\t", "&#x9;");
                        escaped = true;
                    }

                    if (s.Contains("]]>"))
                    {
                        s = s.Replace("]]>", "&#93;&#93;&gt;");
                        escaped = true;
                    }

                    if (escaped)
                    {
                        element.Add(new XCData(s));
                    }
                    else
                    {
                        element.Add(s);
                    }
                }
                else
                {
                    element.Add(value);
                }
            }

            else if (value != null)
            {
                switch (node.FieldType)
                {
                    case FieldType.Dictionary:
                    case FieldType.ValueList:
                    case FieldType.ValueSet:

                        // Push the name to use for the rest of the tree.
                        XElementName.Push(name.Singularize());
                        IsOrdered.Push(node.FieldType == FieldType.ValueList);

                        var children = StandardizeChildren(node);
                        if (children != null) element.Add(children);

                        IsOrdered.Pop();
                        XElementName.Pop();

                        break;
                    case FieldType.EntityList:
                    case FieldType.EntitySet:
                        var identityField = AccessorNode.GetListItemIdentityFieldInfo((System.Collections.IList)value);

                        // Push the name to use for the rest of the tree.
                        XElementName.Push(name.Singularize());
                        IsOrdered.Push(node.FieldType == FieldType.EntityList);
                        IdentityField.Push(identityField);

                        var ch = StandardizeChildren(node);
                        if (ch != null) element.Add(ch);

                        IdentityField.Pop();
                        IsOrdered.Pop();
                        XElementName.Pop();
                        break;
                    case FieldType.Object:
                        // Push the name to use for the rest of the tree.
                        XElementName.Push(null);
                        IsOrdered.Push(false);

                        var ch2 = StandardizeChildren(node);
                        if (ch2 != null) element.Add(ch2);

                        IsOrdered.Pop();
                        XElementName.Pop();

                        break;
                }
                switch (node.FieldType)
                {
                    case FieldType.Object:
                        element.AggregateType(AggregateType.none);
                        break;
                    case FieldType.Dictionary:
                        element.AggregateType(AggregateType.dictionary);
                        break;
                    case FieldType.ValueSet:
                    case FieldType.EntitySet:
                        element.AggregateType(AggregateType.set);
                        break;
                    case FieldType.ValueList:
                    case FieldType.EntityList:
                        element.AggregateType(AggregateType.list);
                        break;
                    default:
                        throw new NotImplementedException(string.Format("Field type {0} not supported",
                            Enum.GetName(typeof(FieldType), node.FieldType)));
                }
            }

            return element;
        }

        /// <summary>
        /// Gets the name pluralized.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns></returns>
        /// <exception cref="System.NotImplementedException"></exception>
        private static string GetXElementName(FieldAccessorNode node)
        {
            string fieldInfoName = node.FieldInfo.Name;
            FieldType type = node.FieldType;

            switch (type)
            {
                case FieldType.Object:
                    return fieldInfoName;
                case FieldType.ValueList:
                case FieldType.ValueSet:
                case FieldType.EntityList:
                case FieldType.EntitySet:
                case FieldType.Dictionary:
                    return fieldInfoName.Pluralize();
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Converts a standardized element back to its native (MetaDataDefinition) CLR type.
        /// </summary>
        /// <param name="element">The element.</param>
        /// <param name="sessionContext">The session context.</param>
        /// <returns></returns>
        public static object StandardToNative(XElement element, ISessionContext sessionContext)
        {
            var standardizer = new MetadataStandardizer(sessionContext);


            Type t = element.ClrType();

            // Custom converters for types that need special handling during conversion.
            var dict = new Dictionary<string, Func<XElement, object>>()
            {
                { typeof (ExpressionMetaData).FullName,  standardizer.ExpressionMetaDataConverter}
            };


            string json = element.StandardToJson(dict).ToString();

            return JsonSerializer.Instance.Deserialize(json, t);
        }

        private object ExpressionMetaDataConverter(XElement element)
        {
            var status = new ExpressionStatus.Status(SessionContext, DefinitionTableRef, null, null, null)
            {
                doNotCheckFields = true, doNotCheckOtherFields = true, doDetailedValidation = false
            };

            if (element.Value.IsNullOrWhiteSpace())
            {
                return JObject.FromObject(new ExpressionMetaData());
            }
            else
            {
                ExpressionMetaData test = ExpressionParser2.ParseExpression(element.Value, status);

                Type litType = element.ExpressionLiteralType();

                //The expressions being constructed do not carry the right type since the expression parser does
                //not currently supply primitive-wrapped constructed values with subtypes for literal types.
                if (litType != typeof (object))
                {
                    var literalNode = test.Tree as ExpressionMetaData.LiteralNode;

                    if (literalNode != null)
                    {
                        object converted = Convert.ChangeType(literalNode.Value.ToString(), litType);
                        literalNode.Value = converted;
                    }
                    
                }


                string json = JsonObject.ObjectToJson(test);
                return JObjectCustomWrapper.Parse(json);
            }
        }
    }
}
