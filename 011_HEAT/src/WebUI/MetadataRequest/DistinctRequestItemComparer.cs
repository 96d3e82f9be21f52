/*
 * Treats two request items as equal when their types match and their entity names match ignoring
 * case; FutureRequest plays no part.
 */
using System;
using System.Collections.Generic;

namespace HEAT.WebUI.MetadataRequest
{
    public class DistinctRequestItemComparer : IEqualityComparer<RequestItem>
    {
        public bool Equals(RequestItem x, RequestItem y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.Type == y.Type && string.Equals(x.EntityName, y.EntityName, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(RequestItem obj)
        {
            if (obj == null)
            {
                return 0;
            }

            // Hashes with the same case-insensitive comparer as Equals, so equal items hash alike;
            // a null name hashes like an empty one.
            return ((int)obj.Type * 397) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(obj.EntityName ?? string.Empty);
        }
    }
}
