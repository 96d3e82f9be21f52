/*
 * Equality comparer built from delegates. Equals settles same-reference and null cases itself
 * before calling the equality delegate, and GetHashCode returns 0 for null. The one-argument
 * constructor hashes every item to 0, so hashed collections still work but put all items in one
 * bucket and compare each lookup against every item.
 */
using System;
using System.Collections.Generic;

namespace DataLayer
{
    public class LambdaComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> _equals;
        private readonly Func<T, int> _hash;

        public LambdaComparer(Func<T, T, bool> equals)
            : this(equals, o => 0)
        {
        }

        public LambdaComparer(Func<T, T, bool> equals, Func<T, int> hash)
        {
            _equals = equals ?? throw new ArgumentNullException(nameof(equals));
            _hash = hash ?? throw new ArgumentNullException(nameof(hash));
        }

        public bool Equals(T x, T y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            return _equals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return obj == null ? 0 : _hash(obj);
        }
    }
}
