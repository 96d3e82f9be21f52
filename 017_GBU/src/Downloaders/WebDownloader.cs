/*
 * Downloads the configured location into a local file with a WebClient, and sets credentials only
 * when the configuration returns some. PipelineManager.RunJob calls Download with its temporary
 * file before any processor reads it, and DownloadFile replaces what that file held.
 */
using System.Net;

namespace GBU.Downloaders
{
    public class WebDownloader : FileDownloader
    {
        public WebDownloader(DownloadConfiguration configuration)
            : base(configuration)
        {
        }

        public override void Download(string fileName)
        {
            using (var client = new WebClient())
            {
                var credentials = Configuration.GetCredentials();
                if (credentials != null)
                    client.Credentials = credentials;
                client.DownloadFile(Configuration.Location, fileName);
            }
        }
    }
}
