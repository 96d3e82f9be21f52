/*
 * The current revision is the metadata database revision read over the given connection, as a
 * string.
 */
using DataLayer;

namespace SaaS.WebUI.ThumbnailGenerator
{
    public partial class GridThumbGenerator
    {
        public override string GetCurrentRevision(IConnection connection)
        {
            return MetaDBMaintain.GetDBRevision(connection).ToString();
        }
    }
}
