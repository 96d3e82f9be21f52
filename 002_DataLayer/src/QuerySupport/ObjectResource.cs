using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.QuerySupport
{
    /// <summary>
    /// Represents a resource of the specified object type.
    /// </summary>
    /// <typeparam name="TObjectType">The specified object type.</typeparam>
    public class ObjectResource<TObjectType> : Dictionary<string, object>, IObjectResource, IEquatable<IObjectResource>, IEquatable<ObjectResource<TObjectType>>
    {
        public ObjectResource()
        { }

        public ObjectResource(IDictionary<string, object> dictionary)
            :base(dictionary)
        { }

        public ObjectResource(Record record, Func<Record, IDictionary<string, object>> dictionaryFactory)
            : base(dictionaryFactory(record))
        { }

        #region IEquatable<ObjectResource<TObjectType>> Members
        public override bool Equals(object obj)
        {
            // Exact type check: subclasses and other type arguments never compare equal.
            if (obj == null || obj.GetType() != typeof(ObjectResource<TObjectType>))
            {
                return false;
            }

            return this.Equals((ObjectResource<TObjectType>)obj);
        }
        
        public override int GetHashCode()
        {
            // Hashes by type only, so equal instances share a hash whatever their content, which
            // can change.
            return typeof(TObjectType).GetHashCode();
        }

        public bool Equals(ObjectResource<TObjectType> other)
        {
            if (object.ReferenceEquals(this, other))
            {
                return true;
            }
            else if (other == null)
            {
                return false;
            }

            // Both hold as many keys, and each key of this instance must exist in other with a value equal by object.Equals.
            return Count == other.Count && Keys.All(other.ContainsKey) && this.All(keyValuePair => object.Equals(keyValuePair.Value, other[keyValuePair.Key]));
        }
        #endregion
        
        #region IEquatable<IObjectResource> Members
        public bool Equals(IObjectResource other)
        {
            // null and any other IObjectResource implementation return false.
            return this.Equals(other as ObjectResource<TObjectType>);
        }
        #endregion
    }
}
