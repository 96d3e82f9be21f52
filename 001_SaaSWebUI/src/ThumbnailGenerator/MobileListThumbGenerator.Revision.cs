/*
 * Gives the mobile list thumbnail generator the metadata database's revision, as text, as its
 * current revision.
 */
using DataLayer;

namespace SaaS.WebUI.ThumbnailGenerator
{
    public partial class MobileListThumbGenerator
    {
        public override string GetCurrentRevision(IConnection connection)
        {
            return MetaDBMaintain.GetDBRevision(connection).ToString();
        }
    }
}
