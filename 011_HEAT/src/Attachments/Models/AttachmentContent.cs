/*
 * Carries an attachment's id, name and bytes, as filled by GetContent.
 */
namespace HEAT.Attachments.Models
{
    public class AttachmentContent
    {
        public string RecId { get; set; }

        public string ATTACHNAME { get; set; }

        public byte[] Binary { get; set; }
    }
}
