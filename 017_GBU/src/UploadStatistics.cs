/*
 * Counts each kind of operation. Success adds only creates, updates and deletes, so 3 creates, 2
 * updates and 1 error give 5.
 */
namespace GBU
{
    public class UploadStatistics
    {
        public int Reads { get; set; }

        public int Creates { get; set; }

        public int Updates { get; set; }

        public int Deletes { get; set; }

        public int Errors { get; set; }

        public int Success
        {
            get { return Creates + Updates + Deletes; }
        }
    }
}
