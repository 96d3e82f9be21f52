/*
 * The current revision is the metadata database revision on the given connection, as a string.
 */
using DataLayer;

namespace SaaS.WebUI.ThumbnailGenerator
{
    public partial class FormThumbGenerator
    {
        public override string GetCurrentRevision(IConnection connection)
        {
            return MetaDBMaintain.GetDBRevision(connection).ToString();
        }
    }
}
