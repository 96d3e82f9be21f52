/*
 * Holds one social feed post or comment, with its author, visibility, timestamps, associations and
 * nested comments. Clone returns a copy with new lists, so EncodeAll can HTML-encode the copy
 * without changing the original; comments are cloned recursively. EncodeAll HTML-encodes the
 * user-visible text in place: the message, the author name, the visibility entries, the
 * association headers and every nested comment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security.AntiXss;

namespace SaaS.WebUI.SocialIT
{
    [Serializable]
    public class Feed : ICloneable
    {
        /// <summary>
        /// Associations starts as an empty list, while Comments and VisibilityInfo stay null until
        /// they are set.
        /// </summary>
        public Feed()
        {
            Associations = new List<FeedAssociation>();
        }

        public Feed(string recId, string message, string parentId, string postedById, string postedBy, string postedByRecId,
            short photoRevision, string visibility, DateTime postedDateTime, int commentsCount)
            : this()
        {
            RecId = recId;
            Message = message;
            ParentId = parentId;
            PostedById = postedById;
            PostedBy = postedBy;
            PostedByRecId = postedByRecId;
            PhotoRevision = photoRevision;
            Visibility = visibility;
            PostedDateTime = postedDateTime;
            // A new post's latest and last-modified times start equal to its posted time.
            LatestDateTime = postedDateTime;
            LastModDateTime = postedDateTime;
            CommentsCount = commentsCount;
        }

        public string RecId { get; set; }
        public string Message { get; set; }
        public string ParentId { get; set; }
        public string PostedById { get; set; }
        public string PostedBy { get; set; }
        public string PostedByRecId { get; set; }
        public short PhotoRevision { get; set; }
        public string Visibility { get; set; }
        public DateTime PostedDateTime { get; set; }
        public DateTime LatestDateTime { get; set; }
        public DateTime LastModDateTime { get; set; }
        public int CommentsCount { get; set; }
        public bool IsSelfServiceUser { get; set; }
        public List<string> VisibilityInfo { get; set; }
        public List<FeedAssociation> Associations { get; set; }
        public List<Feed> Comments { get; set; }

        public object Clone()
        {
            var clone = (Feed)MemberwiseClone();
            // Associations are rebuilt as new objects, so encoding the clone's headers leaves the
            // original's associations untouched.
            clone.Associations = Associations == null ? null : Associations
                .Select(a => new FeedAssociation { ObjectId = a.ObjectId, ObjectType = a.ObjectType, TextHeader = a.TextHeader })
                .ToList();
            clone.Comments = Comments == null ? null : Comments.Select(c => (Feed)c.Clone()).ToList();
            clone.VisibilityInfo = VisibilityInfo == null ? null : new List<string>(VisibilityInfo);
            return clone;
        }

        public void EncodeAll()
        {
            Message = Encode(Message);
            PostedBy = Encode(PostedBy);
            if (VisibilityInfo != null)
            {
                // The list is replaced rather than edited in place, so a list shared with another
                // Feed isn't altered.
                VisibilityInfo = VisibilityInfo.Select(Encode).ToList();
            }
            if (Associations != null)
            {
                foreach (var association in Associations)
                {
                    association.TextHeader = Encode(association.TextHeader);
                }
            }

            if (Comments != null)
            {
                foreach (var comment in Comments)
                {
                    comment.EncodeAll();
                }
            }
        }

        /// <summary>
        /// Null passes through as null; the false argument makes HtmlEncode use numeric rather than
        /// named character entities.
        /// </summary>
        private static string Encode(string value)
        {
            return value == null ? null : AntiXssEncoder.HtmlEncode(value, false);
        }
    }
}
