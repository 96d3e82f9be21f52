/*
 * AddInfo request whose header comes from AddInfo.IctHead, falling back to the base IctHead.
 */
using System;

namespace SaaS.SAPShared
{
    public class AddInfoRequest : SAPRequestBase
    {
        public AddInfo AddInfo { get; set; }

        public override IctIncidentHead GetIctHead()
        {
            return AddInfo?.IctHead ?? IctHead;
        }
    }
}
