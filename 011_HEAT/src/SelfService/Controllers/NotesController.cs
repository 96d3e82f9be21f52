/*
 * Reads the note journal entries attached to one parent record over the caller's connection,
 * ordered by creation time. GetNotesCount counts the same list.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.SelfService.Models.Journal;

namespace HEAT.SelfService.Controllers
{
    public static partial class NotesController
    {
        private const string NotesTable = "Journal";
        private const string NotesCategory = "Notes";

        public static List<JournalNote> GetNotes(string parentId, string parentTableRef, IConnection connection, ISessionContext context)
        {
            // Without a parent id there are no notes, and no query is run.
            if (string.IsNullOrEmpty(parentId))
            {
                return new List<JournalNote>();
            }

            // Trims trailing '#' in the same way InsertNote does, so notes stored by InsertNote
            // are found here.
            var category = (parentTableRef ?? string.Empty).TrimEnd('#');
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Subject", "NotesBody", "CreatedBy", "CreatedDateTime", "ParentLink_RecID", "ParentLink_Category");
                query.AddTable(NotesTable);
                query.AddWhere(r => r.tf["ParentLink_RecID"] == parentId);
                query.AddWhere(r => r.tf["ParentLink_Category"] == category);
                query.AddWhere(r => r.tf["Category"] == NotesCategory);
                query.AddOrderBy(r => r.tf["CreatedDateTime"]);
                // CreatedBy is mapped into Owner.
                return query.Select(r => new JournalNote
                {
                    RecId = r.tf["RecId"].FetchString(),
                    Subject = r.tf["Subject"].FetchString(),
                    NotesBody = r.tf["NotesBody"].FetchString(),
                    Owner = r.tf["CreatedBy"].FetchString(),
                    CreatedDateTime = r.tf["CreatedDateTime"].FetchDateTime()
                }).ToList();
            }
        }

        /// <summary>
        /// Counts by loading every matching note in full, so the cost grows with the number of
        /// notes.
        /// </summary>
        public static int GetNotesCount(string parentId, string parentTableRef, IConnection connection, ISessionContext context)
        {
            return GetNotes(parentId, parentTableRef, connection, context).Count;
        }
    }
}
