/*
 * Internal vote status record whose Name maps to VoteStatus. OriginalName has no BOField tag.
 */
using DataLayer.Mapping;

namespace HEAT.MyItems.Models.Approval
{
    [BusinessObject("FRS_ApprovalVoteTrackStatus#")]
    internal class ApprovalStatus : BusinessObjectRecord
    {
        [BOField("VoteStatus")]
        public string Name;
        public string OriginalName;
    }
}
