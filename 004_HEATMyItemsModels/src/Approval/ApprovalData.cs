/*
 * Record for one approval vote, with status, due and voted times and a denial reason stored under
 * the field name Reason. Error, Title and Status_En carry no BOField tag.
 */
using DataLayer.Mapping;
using System;

namespace HEAT.MyItems.Models.Approval
{
    [BusinessObject("FRS_ApprovalVoteTracking#")]
    public class ApprovalData : BusinessObjectRecord
    {
        [BOField]
        public string Status;

        [BOField]
        public DateTime? DueDateTime;

        [BOField]
        public DateTime? VotedDateTime;

        [BOField("Reason")]
        public string DeniedReason;

        public string Error;
        public string Title;
        public string Status_En;
    }
}
