/*
 * Incident record in which only Summary, mapped to Symptom, and Subject carry BOField tags. The
 * type, contact, due date, urgency, number and the note and attachment lists are untagged.
 */
using DataLayer.Mapping;
using HEAT.Attachments.Models;
using HEAT.SelfService.Models;
using HEAT.SelfService.Models.Journal;
using System;
using System.Collections.Generic;

namespace HEAT.MyItems.Models.Incident
{
    [BusinessObject("Incident#")]
    public class IncidentData : BusinessObjectRecord
    {
        public IncidentType Type;
        [BOField("Symptom")]
        public string Summary;
        [BOField]
        public string Subject;
        public DateTime? DueDate { get; set; }
        public string Urgency;
        public UserInfo Contact;
        /// <summary>
        /// All three lists start empty rather than null, so code can add to them on a new instance
        /// without a null check.
        /// </summary>
        public List<JournalNote> lstAllNotes = new List<JournalNote>();
        public List<JournalNote> lstMyNotes = new List<JournalNote>();
        public List<AttachmentBrief> lstAttachments = new List<AttachmentBrief>();
        public int IncidentNumber;
    }
}
