/*
 * Downloads one file over FTP in binary mode into a local file, setting credentials only when a
 * user name is configured.
 */
using System.IO;
using System.Net;

namespace GBU.Downloaders
{
    public class FtpDownloader : FileDownloader
    {
        public FtpDownloader(DownloadConfiguration configuration)
            : base(configuration)
        {
        }

        public override void Download(string fileName)
        {
            var request = (FtpWebRequest)WebRequest.Create(Configuration.Location);
            request.Method = WebRequestMethods.Ftp.DownloadFile;
            request.UseBinary = true;
            var credentials = Configuration.GetCredentials();
            if (credentials != null)
                request.Credentials = credentials;

            // The local file is created only after the server responds, so a failed request leaves
            // no new file, and an existing file is overwritten.
            using (var response = (FtpWebResponse)request.GetResponse())
            using (var source = response.GetResponseStream())
            using (var target = File.Create(fileName))
            {
                source.CopyTo(target);
            }
        }
    }
}
