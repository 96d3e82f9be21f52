/*
 * Wrapper whose single property holds the AddInfo response message.
 */
using System;

namespace SaaS.SAPShared
{
    public class AddInfoResponse1
    {
        public AddInfoResponse AddInfoResponse { get; set; }
    }
}
