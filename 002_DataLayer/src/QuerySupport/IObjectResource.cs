/*
 * Declares a string-keyed object dictionary interface that adds no members.
 */
using System.Collections.Generic;

namespace DataLayer.QuerySupport
{
    public interface IObjectResource : IDictionary<string, object>
    {
    }
}
