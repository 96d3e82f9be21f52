/*
 * Response for AddInfo, holding returned errors and person id mappings.
 */
using System;

namespace SaaS.SAPShared
{
    public class AddInfoResponse
    {
        public IctError[] Errors { get; set; }

        public IctPersonMap[] PersonMaps { get; set; }
    }
}
