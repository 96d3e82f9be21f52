/*
 * Serializable holder for one journal note's fields; its creation time may be null.
 */
using System;

namespace HEAT.SelfService.Models.Journal
{
    [Serializable]
    public class JournalNote
    {
        public string RecId;
        public string Subject;
        public string NotesBody;
        public string Owner;
        public string Owner_Valid;
        public DateTime? CreatedDateTime;
    }
}
