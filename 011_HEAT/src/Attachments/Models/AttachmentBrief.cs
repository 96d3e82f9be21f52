/*
 * Serializable summary of an attachment: id, name, content type, size and optional creation time,
 * without its bytes.
 */
using System;

namespace HEAT.Attachments.Models
{
    [Serializable]
    public class AttachmentBrief
    {
        public string RecId { get; set; }

        public string Name { get; set; }

        public string ContentType { get; set; }

        public long Size { get; set; }

        public DateTime? CreatedDateTime { get; set; }
    }
}
