/*
 * Names the thumbs tables and their revision column, and deletes every thumb and dependency row
 * stored under one revision.
 */
using DataLayer;

namespace SaaS.WebUI.ThumbnailGenerator.controllers
{
    public sealed partial class ThumbnailManager
    {
        private const string ThumbsTable = "FRS_data_thumbs";
        private const string ThumbsDependenciesTable = "FRS_data_thumbs_dependencies";
        private const string RevisionField = "Revision";

        public int DeleteThumbsFromDBByRevision(int revision, IConnection connection)
        {
            // The revision is matched as text, the same form ReadThumb compares against.
            var revisionText = revision.ToString();
            var deleteDeps = new Delete(ThumbsDependenciesTable) { Connection = connection };
            deleteDeps.AddWhere(r => r.tf[RevisionField] == revisionText);
            // Dependency rows go first. Only the number of deleted thumb rows is returned, and
            // zero means no thumbs existed for that revision.
            deleteDeps.Execute();
            var deleteThumbs = new Delete(ThumbsTable) { Connection = connection };
            deleteThumbs.AddWhere(r => r.tf[RevisionField] == revisionText);
            return deleteThumbs.Execute();
        }
    }
}
