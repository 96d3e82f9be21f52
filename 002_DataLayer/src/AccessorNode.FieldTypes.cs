/*
 * Defines the concrete accessor nodes of an accessor tree. Each node reads one step of a path from
 * a root object, and most kinds can also write it; a step is a public field or property, a
 * dictionary key or list position, or a list item matched by identity value. AccessorNode's tree
 * builder creates these nodes, and GetValueFromRoot and SetValueFromRoot chain their GetValue and
 * SetValue calls from the root downwards. Each node's ToString is its path segment, so GetPath
 * joins them into text such as "Order{42}.Lines{7}.Qty" or "Tags[0]".
 */
using System;
using System.Collections;
using System.Reflection;

namespace DataLayer
{
	#region FieldAccessorNode
    public class FieldAccessorNode : AccessorNode
	{
        public AbstractFieldInfo FieldInfo { get; internal set; }

        public override object GetValue(object obj)
		{
            return FieldInfo.GetValue(obj);
		}

        public override void SetValue(object obj, object value)
        {
            FieldInfo.SetValue(obj, value);
        }
        
		public override string ToString()
		{
			return "." + FieldInfo.Name;
        }
	}
	#endregion
	
	#region PropertyAccessorNode
	public class PropertyAccessorNode : AccessorNode
	{
		public PropertyInfo PropertyInfo { get; internal set; }
        
		public override object GetValue(object obj)
		{
			return PropertyInfo.GetGetMethod().Invoke(obj, null);
        }

		public override void SetValue(object obj, object value)
		{
            PropertyInfo.GetSetMethod().Invoke(obj, new object[]{value});
		}
        
		public override string ToString()
		{
			return "." + PropertyInfo.Name;
        }
	}
	#endregion

    #region IndexAccessorNode
    public class IndexerAccessorNode : PropertyAccessorNode
    {
		public object Key { get; internal set; }
        
        /// <summary>
        /// Passes Key as the single indexer argument, either a dictionary key or an int position. A
        /// missing key or an out-of-range position comes back as null, so GetValueFromRoot stops
        /// walking instead of propagating the exception; any other inner exception is rethrown.
        /// </summary>
        public override object GetValue(object obj)
        {
            try
            {
                return PropertyInfo.GetGetMethod().Invoke(obj, new object[] { Key });
            }
            catch (TargetInvocationException e)
            {
                // these cases occur if the key does not exist in the dictionary or array
                // in which case there is no child node
                if (e.InnerException is System.Collections.Generic.KeyNotFoundException ||
                    e.InnerException is ArgumentOutOfRangeException)
                    return null;
                else
                    throw;
            }
        }
		
        public override void SetValue(object obj, object value)
        {
            // A null value means removal, not assignment. The parent's FieldType picks the method:
            // Remove(Key) for dictionaries, and RemoveAt(Key) for lists and sets, where Key must
            // be the int position. Any other parent kind throws NotImplementedException.
            if (value == null)
            {
                MethodInfo mi;

                switch (Parent.FieldType)
                {
                    case FieldType.Dictionary:
                        mi = obj.GetType().GetMethod("Remove");
                        break;

                    case FieldType.EntityList:
                    case FieldType.EntitySet:
                    case FieldType.ValueList:
                    case FieldType.ValueSet:
                        mi = obj.GetType().GetMethod("RemoveAt");
                        break;

                    default:
                        throw new NotImplementedException();
                }
                mi.Invoke(obj, new object[] { Key });
            }
            else
                PropertyInfo.GetSetMethod().Invoke(obj, new object[] { Key, value });
        }
        
        public override string ToString()
        {
            // Renders as "[key]", for example "[2]"; Key must not be null here.
            return "[" + Key.ToString() + "]";
        }
    }
    #endregion
    
    #region ListItemAccessorByIdentity
    /// <summary>
    /// Finds a list entity by its identity value rather than by position, so the node still reaches
    /// its item after other entries are inserted or removed.
    /// </summary>
    public class ListItemAccessorByIdentity : IndexerAccessorNode
	{
        public AbstractFieldInfo IdentityField { get; internal set; }
        
        /// <summary>
        /// Scans in order and returns the first item whose identity equals Key by Equals, so a
        /// boxed 7 matches another boxed 7. No match or an empty list gives null. An item with a
        /// null identity aborts with an exception naming this node's path.
        /// </summary>
        public override object GetValue(object obj)
        {
            IEnumerable list = obj as IEnumerable;

            if (list == null)
                throw new ApplicationException(S._S("Internal error - should not call this method with object that does not implement IEnumerable"));
            
            object validObj = null;
            foreach (object itemObj in list)
            {
                object itemId = IdentityField.GetValue(itemObj);
                if (itemId == null)
                    throw new ApplicationException(S._S("Identity field cannot be null: {0}", new string[] { GetPath() }));

                if (itemId.Equals(Key))
                {
                    validObj = itemObj;
                    break;
                }
            }
            return validObj;
        }
        
        public override void SetValue(object obj, object value)
		{
            throw new ApplicationException(S._S("Entities in a list should not be set directly - they must be merged by identity."));
        }
        
        public override string ToString()
		{
			return "{" + (Key == null ? "null" : Key.ToString()) + "}";
        }
        
		public int Index { get; internal set; }
    }
    #endregion

    public class RootAccessorNode : AccessorNode
	{
        internal RootAccessorNode() : base()
        {
        }
        
        public string RootName { get; set; }

        /// <summary>
        /// A string-keyed dictionary supplies its id from the "RecId" entry; any other object uses
        /// its identity field, or null when its type has none. The root is always an Object node.
        /// </summary>
        public RootAccessorNode(object obj)
        {
            ClrType = obj.GetType();
            
            if (obj is System.Collections.Generic.IDictionary<string, object>)
            {
                Id = (obj as System.Collections.Generic.IDictionary<string, object>)["RecId"];
            }
            else
            {
                AbstractFieldInfo identity = GetIdentityFieldInfo(ClrType);
                if (identity == null) 
                    Id = null;
                else 
                    Id = identity.GetValue(obj);
            }
 
            FieldType = FieldType.Object;
        }
        
        public override object GetValue(object obj)
        {
            return obj;            
        }
        
        public object Id { get; set; }
        
        public override void SetValue(object obj, object value)
        {
            throw new ApplicationException(S._S("Internal error - should never try to set the value on the root accessor."));
        }

        /// <summary>
        /// Replaces the base rule, which gives a parentless node an empty path, so every path
        /// starts with the root's name and id.
        /// </summary>
        public override string GetPath()
        {
            return ToString();
        }
        
        public override string ToString()
        {
            // RootName, when set, replaces the CLR type name, and a null Id drops the suffix:
            // "Order{42}" or just "Order".
            return (RootName ?? this.ClrType.Name) + (Id == null ? "" : "{" + this.Id.ToString() + "}");
        }
	}
}
