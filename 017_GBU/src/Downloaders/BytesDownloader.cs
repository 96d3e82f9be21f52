/*
 * Writes bytes supplied at construction to the target file, creating or overwriting it; null data
 * writes an empty file.
 */
using System.IO;

namespace GBU.Downloaders
{
    // The file content was uploaded with the request.
    public class BytesDownloader : FileDownloader
    {
        private readonly byte[] data;

        public BytesDownloader(DownloadConfiguration configuration, byte[] data)
            : base(configuration)
        {
            this.data = data ?? new byte[0];
        }

        public override void Download(string fileName)
        {
            File.WriteAllBytes(fileName, data);
        }
    }
}
