/*
 * Serializable record for one entry in a user's item list. It combines BOField-tagged fields such
 * as status, display text, due time, progress position and two parent links with untagged
 * properties for counts, flags, layout names, table references and description. Each parent link
 * is a category and RecID pair, and each pair has a matching untagged layout name and table
 * reference property.
 */
using DataLayer.Mapping;
using HEAT.SelfService.Models;
using HEAT.SelfService.Models.Journal;
using System;
using System.Collections.Generic;
using HEAT.Attachments.Models;

namespace HEAT.MyItems.Models
{
    [Serializable]
    [BusinessObject("FRS_MyItem#")]
    public class MyItem : BusinessObjectRecord
    {
        #region BO fields
        [BOField]
        public string CreatedBy { get; set; }
        [BOField]
        public DateTime? CreatedDateTime { get; set; }
        [BOField]
        public string LastModBy { get; set; }
        [BOField]
        public DateTime? LastModDateTime { get; set; }
        [BOField]
        public string Status;
        [BOField]
        public string DisplayText;
        [BOField]
        public DateTime? ParentCreatedDateTime;
        [BOField]
        public string ParentLink_Category;
        [BOField]
        public string ParentLink_RecID;
        [BOField]
        public string SecondParentLink_Category;
        [BOField]
        public string SecondParentLink_RecID;
        [BOField]
        public string ParentObjectType;
        [BOField]
        public string ParentID;
        /// <summary>
        /// Nullable, so a missing position stays distinct from zero.
        /// </summary>
        [BOField]
        public int? ProgressBarPosition;
        [BOField]
        public DateTime? DueDateTime;
        #endregion
        /// <summary>
        /// The counts are plain ints and read as zero when unset, unlike the nullable flags below,
        /// which stay null until assigned.
        /// </summary>
        public int NotesCount { get; set; }
        public int AttachmentsCount { get; set; }
        public bool? IsApprovalRequest { get; set; }
        public bool? IsServiceRequest { get; set; }
        public bool? canDeleteAttachments { get; set; }
        public string StatusType { get; set; }
        /// <summary>
        /// Typed as object, so any value fits and readers must cast it.
        /// </summary>
        public object Bundle { get; set; }
        public string LayoutName { get; set; }
        public string ParentTableRef { get; set; }
        public string SecondLayoutName { get; set; }
        public string SecondParentTableRef { get; set; }
        public string Description { get; set; }
        public bool? IsHtmlDescription { get; set; }
        public string Urgency { get; set; }
        public int? DeliveryCommitment { get; set; }
        public int? AverageDeliveryTime { get; set; }
        public string StrIcon { get; set; }
        public bool? IsReadOnly { get; set; }
        /// <summary>
        /// Not initialised, so it is null until assigned.
        /// </summary>
        public List<string> FieldValues { get; set; }
        public bool? ShouldShowNotes { get; set; }
        public bool? ShouldShowAttachments { get; set; }
    }
}
