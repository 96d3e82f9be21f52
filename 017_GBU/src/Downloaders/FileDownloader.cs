using System;

namespace GBU.Downloaders
{
    public abstract class FileDownloader
    {
        protected FileDownloader(DownloadConfiguration configuration)
        {
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

        public DownloadConfiguration Configuration { get; private set; }

        // Writes the source file to the given local file.
        public abstract void Download(string fileName);
    }
}
