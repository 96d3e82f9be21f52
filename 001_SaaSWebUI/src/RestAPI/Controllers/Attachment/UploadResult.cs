namespace SaaS.WebUI.RestAPI.Controllers.Attachment
{
    /// <summary>
    /// Upload result for display.
    /// </summary>
    public class UploadResult
    {
        /// <summary>
        /// The file name to display after upload.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// If the file uploaded okay.
        /// </summary>
        public bool IsUploaded { get; set; }

        /// <summary>
        /// Optional extra error message or upload results.
        /// </summary>
        public string Message { get; set; }
    }
}
