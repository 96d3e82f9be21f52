/*
 * Links a feed to another record by its id, type and display header.
 */
using System;

namespace SaaS.WebUI.SocialIT
{
    [Serializable]
    public class FeedAssociation
    {
        public string ObjectId { get; set; }
        public string ObjectType { get; set; }
        public string TextHeader { get; set; }
    }
}
