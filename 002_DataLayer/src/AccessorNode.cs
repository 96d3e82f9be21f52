/*
 * Builds and navigates a tree of accessor nodes that mirrors an object graph, so values can be
 * located and compared by path. ToAccessorTree starts at a RootAccessorNode and classifies each
 * value recursively. Leaf types end a branch, and lists get identity-keyed or position-keyed
 * children. Dictionaries get key-indexed children, and other objects get one child per public
 * field or property not marked IgnoreForCompare. Concurrent static maps cache per-type reflection
 * results. GetValueFromRoot and SetValueFromRoot later replay a node's path against any object of
 * the same shape.
 */
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace DataLayer
{
	public abstract class AccessorNode
	{
        #region static methods
		/// <summary>
		/// Per-type reflection caches. A cached null still counts as found, because TryGetValue
		/// returns true for it.
		/// </summary>
		static ConcurrentDictionary<Type, AbstractFieldInfo> ObjectTypeFieldMap = new ConcurrentDictionary<Type, AbstractFieldInfo>();
		static ConcurrentDictionary<Type, AbstractFieldInfo> DisplayNameFieldMap = new ConcurrentDictionary<Type, AbstractFieldInfo>();
		static ConcurrentDictionary<Type, IEnumerable<AbstractFieldInfo>> IdFieldMap = new ConcurrentDictionary<Type, IEnumerable<AbstractFieldInfo>>();
        static ConcurrentDictionary<Type, IEnumerable<AbstractFieldInfo>> FieldsMap = new ConcurrentDictionary<Type, IEnumerable<AbstractFieldInfo>>();
        /// <summary>
        /// Keyed by AbstractFieldInfo.MyInfo, the pair of type full name and member name, and
        /// holding the UnorderedAttribute instances found on that member.
        /// </summary>
        static ConcurrentDictionary<KeyValuePair<string, string>, object[]> UnOrderAttrMap = new ConcurrentDictionary<KeyValuePair<string, string>, object[]>();
        
        private static HashSet<Type> _leafNodeTypes = null;
        
        /// <summary>
        /// Scalar types: they get no children and no identity field. Because object is listed, a
        /// member declared as object is not expanded. Dictionary and identity-list children,
        /// however, carry their runtime type, so those values still are.
        /// </summary>
        public static HashSet<Type> LeafNodeTypes
        {
            get
            {
                if (_leafNodeTypes == null)
                    _leafNodeTypes = new HashSet<Type>(new Type[]
                        {
                            typeof(string),
                            typeof(bool),
                            typeof(short),
                            typeof(int),
                            typeof(long),
                            typeof(byte),
                            typeof(Guid),
                            typeof(DateTime),
                            typeof(double),
                            typeof(float),
                            typeof(char),
                            typeof(sbyte),
                            typeof(ushort),
                            typeof(uint),
                            typeof(ulong),
                            typeof(decimal),
                            typeof(Regex),
                            typeof(object)
                        });

                return _leafNodeTypes;
            }
        }
        
        /// <summary>
        /// On a cache miss, a leaf type has no candidates; otherwise the first member with
        /// ObjectTypeFieldAttribute is taken. The result, even null, is stored so later calls skip
        /// reflection.
        /// </summary>
        public static AbstractFieldInfo GetOrAddFirstObjectTypeFieldAttribute(Type type)
		{
			AbstractFieldInfo fieldInfo;
			if (!ObjectTypeFieldMap.TryGetValue(type, out fieldInfo))
			{
                IEnumerable<AbstractFieldInfo> tmp;

                if (LeafNodeTypes.Contains(type))
                    tmp = new List<AbstractFieldInfo>();
                else
                {
                    tmp = GetFieldsWithAttribute<ObjectTypeFieldAttribute>(type);
                    if (tmp == null)
                        tmp = new List<AbstractFieldInfo>();
                }

				fieldInfo = tmp.FirstOrDefault();

				ObjectTypeFieldMap.GetOrAdd(type, fieldInfo);
			}
			return fieldInfo;
		}

		/// <summary>
		/// Uses the same lookup and caching scheme as the object-type variant, but for
		/// DisplayNameFieldAttribute.
		/// </summary>
		public static AbstractFieldInfo GetOrAddFirstDisplayTypeFieldAttribute(Type type)
		{
			AbstractFieldInfo fieldInfo;
			if (!DisplayNameFieldMap.TryGetValue(type, out fieldInfo))
			{
                IEnumerable<AbstractFieldInfo> tmp;

                if (LeafNodeTypes.Contains(type))
                    tmp = new List<AbstractFieldInfo>();
                else
                {
                    tmp = GetFieldsWithAttribute<DisplayNameFieldAttribute>(type);
                    if (tmp == null)
                        tmp = new List<AbstractFieldInfo>();
                }

                fieldInfo = tmp.FirstOrDefault();

				DisplayNameFieldMap.GetOrAdd(type, fieldInfo);
			}
			return fieldInfo;
		}
        
		/// <summary>
		/// Caches every IdAttribute member, or an empty list when there are none, so only a true
		/// miss leaves null from TryGetValue.
		/// </summary>
		public static IEnumerable<AbstractFieldInfo> GetOrAddIdAttribute(Type type)
		{
			IEnumerable<AbstractFieldInfo> fieldInfo;
			IdFieldMap.TryGetValue(type, out fieldInfo);
			if (fieldInfo == null)
			{
                fieldInfo = GetFieldsWithAttribute<IdAttribute>(type);

                if (fieldInfo == null)
                    fieldInfo = new List<AbstractFieldInfo>();

				IdFieldMap.GetOrAdd(type, fieldInfo);
			}
			return fieldInfo;
		}
        
        /// <summary>
        /// Only generic lists are handled, and the first generic argument is the item type;
        /// non-generic lists and arrays yield null.
        /// </summary>
        public static AbstractFieldInfo GetListItemIdentityFieldInfo(IList list)
		{
			if (!list.GetType().IsGenericType)
				return null;

			Type itemType = (list.GetType()).GetGenericArguments()[0];

			return GetIdentityFieldInfo(itemType);
		}

        /// <summary>
        /// Leaf types have no identity. Otherwise IdAttribute members are used. If there are none
        /// and the type implements IMetaData with a MetaDataTypeAttribute, that attribute's IdField
        /// and optional SecondIdField name the members, and this fallback list is rebuilt on each
        /// call. RuleOverrideMetaData returns the second entry and other types the first. Null
        /// makes lists of this type position-keyed.
        /// </summary>
        public static AbstractFieldInfo GetIdentityFieldInfo(Type itemType)
        {
            if (LeafNodeTypes.Contains(itemType))
                return null;

            IEnumerable<AbstractFieldInfo> idInfos = GetOrAddIdAttribute(itemType);
            if (!idInfos.Any() && typeof(IMetaData).IsAssignableFrom(itemType))
            {
                object[] attrs = itemType.GetCustomAttributes(typeof(MetaDataTypeAttribute), false);
                if (attrs.Any())
                {
                    MetaDataTypeAttribute attr = (MetaDataTypeAttribute)attrs[0];

                    List<AbstractFieldInfo> ret = new List<AbstractFieldInfo>();
                    ret.Add(new AbstractFieldInfo(itemType, attr.IdField));
                    if(!string.IsNullOrEmpty(attr.SecondIdField))
                        ret.Add(new AbstractFieldInfo(itemType, attr.SecondIdField));
                        
                    idInfos = ret;
                }
            }

            if (idInfos.Any())
            {
                if(itemType == typeof(RuleOverrideMetaData))
                    return idInfos.Skip(1).First();
                
                return idInfos.First();
            }

            return null;
        }

        /// <summary>
        /// Goes through the GetAbstractFields extension, so only public members are checked,
        /// including inherited attributes.
        /// </summary>
        public static IEnumerable<AbstractFieldInfo> GetFieldsWithAttribute<T>(Type itemType) where T : Attribute
        {
            return from fi in itemType.GetAbstractFields()
                        where fi.GetCustomAttributes(typeof(T), true).Any() 
                        select fi;
		}
		#endregion

        /// <summary>
        /// The cast relies on the tree being rooted in a RootAccessorNode, as ToAccessorTree builds
        /// it.
        /// </summary>
        public RootAccessorNode GetRoot()
        {
            AccessorNode node = this;
            while (node.Parent != null)
                node = node.Parent;
            return (RootAccessorNode)node;
        }
        
        /// <summary>
        /// For "Order{42}.Lines{7}.Qty" this reads Lines, then the item with identity 7, then Qty.
        /// The root is not on the stack, so rootObject is used as is. The walk stops at the first
        /// null, so a path to an item missing from this object yields null.
        /// </summary>
        public object GetValueFromRoot(object rootObject)
        {
            Stack<AccessorNode> accessors = BuildAccessorStack();
            
            object currObject = rootObject;
            while (accessors.Count > 0 && currObject != null)
            {
                AccessorNode a = accessors.Pop();
                currObject = a.GetValue(currObject);
            }

            return currObject;
        }

        /// <summary>
        /// Reads every step but the last, then writes through the last node; a null value on an
        /// indexer node removes the entry. On the root itself the stack is empty and Pop throws
        /// InvalidOperationException.
        /// </summary>
        public void SetValueFromRoot(object rootObject, object value)
        {
            Stack<AccessorNode> accessors = BuildAccessorStack();

            object currObject = rootObject;
            while (accessors.Count > 1)
            {
                AccessorNode a = accessors.Pop();
                currObject = a.GetValue(currObject);
            }

            accessors.Pop().SetValue(currObject, value);
        }
        
        public FieldType FieldType { get; internal set; }
        public Type ClrType { get; internal set; }

        public AccessorNode Parent { get; internal set; }
        public List<AccessorNode> Children { get; internal set; }

        public AccessorNode()
        {
            Children = new List<AccessorNode>();
        }
        
        /// <summary>
        /// Pushes from this node up to, but not including, the parentless root, so popping gives
        /// root-to-leaf order.
        /// </summary>
        protected Stack<AccessorNode> BuildAccessorStack()
        {
            Stack<AccessorNode> accessors = new Stack<AccessorNode>();
            
            AccessorNode a = this;
            while (a.Parent != null)
            {
                accessors.Push(a);
                a = a.Parent;
            }
            
            return accessors;
        }
        
        public virtual string GetPath()
        {
            if (Parent == null)
                return string.Empty;

            return Parent.GetPath() + ToString();
        }

		public abstract object GetValue(object obj);
        public abstract void SetValue(object obj, object value);
        
        /// <summary>
        /// Builds the whole tree eagerly in one pass, so list keys and FieldType reflect the object
        /// at this moment.
        /// </summary>
        public static RootAccessorNode ToAccessorTree(object obj)
        {
            RootAccessorNode rootNode = new RootAccessorNode(obj);
            BuildSubtree(obj, rootNode);
            return rootNode;
        }
        
        /// <summary>
        /// Stores the query per type, leaving members marked IgnoreForCompare out of the tree.
        /// </summary>
        private static IEnumerable<AbstractFieldInfo> GetAbstractFields(Type type)
        {
            IEnumerable<AbstractFieldInfo> toReturn;
            if (!FieldsMap.TryGetValue(type, out toReturn))
            {
                toReturn = from f in type.GetAbstractFields()
                    where !f.GetCustomAttributes(typeof(IgnoreForCompareAttribute), true).Any()
                    select f;
                FieldsMap.GetOrAdd(type, toReturn);
            }
            
            return toReturn;
        }

        /// <summary>
        /// A null member gets no children. If its declared type is a list, its FieldType still
        /// comes from the element type (array element or first generic argument): ValueList without
        /// an identity field, EntityList with one. Other null members keep the default FieldType.
        /// </summary>
        private static void BuildObjectSubtree(object parentObj, AccessorNode parentNode)
        {
            IEnumerable<AbstractFieldInfo> fields = GetAbstractFields(parentObj.GetType());
            
            foreach (AbstractFieldInfo f in fields)
            {
                Type fieldType = f.FieldType;

                FieldAccessorNode childNode = new FieldAccessorNode
                {
                    FieldInfo = f,
                    Parent = parentNode,
                    ClrType = fieldType 
                };
                
                parentNode.Children.Add(childNode);

                // get the value of the child
                object childObj = childNode.GetValue(parentObj);
                if (childObj == null)
                {
                    if (childNode.ClrType.GetInterface("IList") != null)
                    {
                        Type listItemType = childNode.ClrType.IsArray ? childNode.ClrType.GetElementType() : childNode.ClrType.GetGenericArguments()[0];
                        AbstractFieldInfo listItemFieldInfo = GetIdentityFieldInfo(listItemType);
                        childNode.FieldType = listItemFieldInfo == null ? FieldType.ValueList : FieldType.EntityList;
                    }
                }
                else
                    BuildSubtree(childObj, childNode);
            }
        }

        /// <summary>
        /// IList is tested before IDictionary, so a type implementing both becomes a list; a null
        /// value sets no FieldType.
        /// </summary>
        private static void BuildSubtree(object obj, AccessorNode node)
        {
            if (!IsLeafNodeType(node.ClrType))
            {
                if (obj is IList)
                    node.FieldType = BuildListSubtree((IList)obj, node);
                else if (obj is IDictionary)
                {
                    node.FieldType = FieldType.Dictionary;
                    BuildDictionarySubtree((IDictionary)obj, node);
                }
                else if (obj != null)
                {
                    node.FieldType = FieldType.Object;
                    BuildObjectSubtree(obj, node);
                }
            }
        }
        
        /// <summary>
        /// Unwraps Nullable&lt;T&gt; first, so int? is a leaf like int; any type whose base type is
        /// Enum also counts.
        /// </summary>
        public static bool IsLeafNodeType(Type type)
        {
            if (type.IsGenericType)
            {
                Type genericDef = type.GetGenericTypeDefinition();
                if (genericDef != null && genericDef.Equals(typeof(Nullable<>)))
                    return IsLeafNodeType(type.GetGenericArguments()[0]);
            }

            return LeafNodeTypes.Contains(type) || (type.BaseType != null && type.BaseType.Equals(typeof(Enum)));
        }

        /// <summary>
        /// Every child shares the dictionary's Item indexer. A null value takes the declared value
        /// type (second generic argument); otherwise the runtime type is used.
        /// </summary>
        private static void BuildDictionarySubtree(IDictionary parentDictionary, AccessorNode parentNode)
        {
            PropertyInfo pi = parentDictionary.GetType().GetProperty("Item");

            foreach (DictionaryEntry kvp in parentDictionary)
            {
                Type itemType = kvp.Value == null ? parentDictionary.GetType().GetGenericArguments()[1] : kvp.Value.GetType();

                IndexerAccessorNode childNode = new IndexerAccessorNode
                {
                    ClrType = itemType,
                    Parent = parentNode,
                    Key = kvp.Key,
                    PropertyInfo = pi
                };
                parentNode.Children.Add(childNode);

                BuildSubtree(kvp.Value, childNode);
            }
        }
        
        /// <summary>
        /// Lists whose items have an identity field become EntityList, or EntitySet when the owning
        /// member has UnorderedAttribute; the others become ValueList or ValueSet. Only a list
        /// reached directly through a field or property can be unordered.
        /// </summary>
        private static FieldType BuildListSubtree(IList parentList, AccessorNode parentNode)
        {
            bool isUnordered = false;
            if (parentNode is FieldAccessorNode)
            {
                object[] tnmattrs;

                FieldAccessorNode fan = parentNode as FieldAccessorNode;
                KeyValuePair<string, string> tnmKey = fan.FieldInfo.MyInfo;
                // The same member recurs once per object in the graph, so its attribute lookup is
                // cached by member key.
                if (!UnOrderAttrMap.TryGetValue(tnmKey, out tnmattrs))
                {
                    tnmattrs = fan.FieldInfo.GetCustomAttributes(typeof(UnorderedAttribute), true);
                    UnOrderAttrMap.GetOrAdd(tnmKey, tnmattrs);
                }

                isUnordered = tnmattrs.Any();
            }

            
            PropertyInfo pi = parentList.GetType().GetProperty("Item");
            
            Type itemType = null;

            AbstractFieldInfo iffi = GetListItemIdentityFieldInfo(parentList);

            if (iffi != null)
            {
                // Children are keyed by identity value, so after a reorder a node still finds its
                // item; Index keeps the build-time position.
                for (int i = 0; i < parentList.Count; i++)
                {
                    itemType = itemType ?? parentList.GetType().GetGenericArguments()[0];
                    object childObj = parentList[i];

                    ListItemAccessorByIdentity childNode = new ListItemAccessorByIdentity
                    {
                        ClrType = childObj == null ? itemType : childObj.GetType(),
                        Parent = parentNode,
                        Key = iffi.GetValue(childObj),
                        Index = i,
                        IdentityField = iffi,
                        PropertyInfo = pi
                    };
                    parentNode.Children.Add(childNode);
                    BuildSubtree(childObj, childNode);
                }

                return !isUnordered ? FieldType.EntityList : FieldType.EntitySet;
            }
            else
            {
                // Positional keys: the third item gets Key 2 and the segment "[2]".
                for (int i = 0; i < parentList.Count; i++)
                {
                    itemType = itemType ?? parentList.GetType().GetGenericArguments()[0];
                    object childObj = parentList[i];
                    
                    IndexerAccessorNode childNode = new IndexerAccessorNode
                    {
                        ClrType = itemType,
                        Parent = parentNode,
                        Key = i,
                        PropertyInfo = pi
                    };
                    parentNode.Children.Add(childNode);

                    BuildSubtree(childObj, childNode);
                }
                
                return !isUnordered ? FieldType.ValueList : FieldType.ValueSet;
            }
        }
    }
}
