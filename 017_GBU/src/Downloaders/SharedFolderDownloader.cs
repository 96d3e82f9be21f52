using System.IO;

namespace GBU.Downloaders
{
    // Copies the file from a UNC/shared path the application pool identity can read.
    public class SharedFolderDownloader : FileDownloader
    {
        public SharedFolderDownloader(DownloadConfiguration configuration)
            : base(configuration)
        {
        }

        public override void Download(string fileName)
        {
            File.Copy(Configuration.Location, fileName, true);
        }
    }
}
