/*
 * Serializable record mapped to the "Journal#Email" business object. Its subject, body and
 * parent-link properties are marked as BOField.
 */
using System;
using DataLayer.Mapping;

namespace SaaS.WebUI.Services
{
    [Serializable]
    [BusinessObject("Journal#Email")]
    public class EmailJournal : BusinessObjectRecord
    {
        [BOField]
        public string Subject { get; set; }

        [BOField]
        public string EmailBody { get; set; }

        [BOField]
        public string ParentLink_RecID { get; set; }

        [BOField]
        public string ParentLink_Category { get; set; }
    }
}
