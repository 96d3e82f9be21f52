/*
 * Names a relationship and gives the id of the related object for a command.
 */
using System;

namespace GBU.ServiceApi
{
    [Serializable]
    public class CommandLink
    {
        public string RelatedObjectId { get; set; }

        public string RelationshipName { get; set; }
    }
}
