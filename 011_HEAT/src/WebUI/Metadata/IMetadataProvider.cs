/*
 * Fetches metadata for a batch of request items, lists one item's dependencies, and gives a
 * layout's default search id.
 */
using System.Collections.Generic;
using HEAT.WebUI.MetadataRequest;

namespace HEAT.WebUI.Metadata
{
    public interface IMetadataProvider
    {
        MetadataProviderResponse GetMetadata(List<RequestItem> request, bool greedyMode = false);

        List<RequestItem> GetDependencies(RequestItem item);

        string GetDefaultSearchId(string layoutName);
    }
}
