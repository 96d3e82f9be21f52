/*
 * Holds one batch of parent feeds and a flag for whether more exist; data starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.SocialIT
{
    [Serializable]
    public class GetAllParentFeedsResult
    {
        public GetAllParentFeedsResult()
        {
            data = new List<Feed>();
        }

        public List<Feed> data { get; set; }

        public bool moreDataExist { get; set; }
    }
}
