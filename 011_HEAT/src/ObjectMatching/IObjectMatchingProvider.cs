/*
 * Contract for loading object matching configurations by name, and for running a text search
 * across one configuration's sources with per-source page and filter parameters.
 */
using System.Collections.Generic;

namespace HEAT.ObjectMatching
{
    public interface IObjectMatchingProvider
    {
        Dictionary<string, IObjectMatching> GetMetadata(List<string> objectMatchingNames);

        Dictionary<string, object> SearchAllObjectMatching(string objectMatchingName, string searchText, List<ObjectMatchingSourceParam> parameters, string objectRecId, string objectType);
    }
}
