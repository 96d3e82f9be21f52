/*
 * Singleton that produces thumbnail images. It is created lazily on first use of Instance and
 * locates the command-line thumbnail utility in the application's bin folder. Thumbnail requests
 * open a data connection per call, can run synchronously or on a delegate, and browser calls are
 * gated by an eight-slot semaphore. When no thumbnail can be produced, a placeholder PNG with a
 * message is rendered instead.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Web;
using System.Runtime.Serialization.Formatters.Binary;
using SaaS.Shared.Thumbnails;
using ServiceManager.Data.DataTypes;

using ServiceManager.Logging;

namespace SaaS.WebUI.ThumbnailGenerator.controllers
{
    public sealed partial class ThumbnailManager
    {
       /// <summary>
        /// Allow to only take thumbnail in N processes at once
        /// </summary>
        private Semaphore ThumbLimiter = new Semaphore(thumbLimit, thumbLimit);

       /// <summary>
        /// Path to the utility 
       /// </summary>
        private string utilityPath;

        /// <summary>
        /// This is both the initial and the maximum count of ThumbLimiter, so at most eight threads
        /// are inside RequestForThumbnail at once.
        /// </summary>
        private const int thumbLimit = 8; //The maximum of concurrent thumb tasks

       private string AppId;
       private static readonly LogAccess _logger = new LogAccess();

        delegate byte[] GetThumbnailDelegate(ThumbStrategy strategy, string AppId, DataLayer.ISessionContext ctx);

        #region Constructor
        /// <summary>
       /// Private to keep its Singleton
        /// </summary>
        private ThumbnailManager()
        {
            //WAP friendly Way.
            string appPath = HttpContext.Current.Request.ApplicationPath;
            // MapPath of the application path gives its physical folder. This needs
            // HttpContext.Current, so the first read of Instance must happen on a request thread.
            string wapPath = HttpContext.Current.Server.MapPath(appPath);
            utilityPath = Path.Combine(wapPath, "bin", "CommandLineThumbTaker.exe");
        }



        #endregion

        #region Singleton

        public static ThumbnailManager Instance
        {
            get
            {
                // Nested's empty static constructor stops its field from being initialized before
                // first use, so the manager is built once, on the first read of Instance, under
                // thread-safe type initialization.
                return Nested.instance;
            }
        }

        private class Nested
        {
            static Nested()
            {
            }

            internal static readonly ThumbnailManager instance = new ThumbnailManager();
        }

        #endregion

        #region private coordinating methods

        private void RequestForThumbnail(ThumbStrategy strategy, string AppId, DataLayer.ISessionContext ctx, DataLayer.IConnection connection)
        {
            String logParam = String.Format("{0}:{1}", AppId, strategy.GetRequestInfo());

            // Blocks while eight calls already hold the semaphore; the finally releases the slot
            // even if CallBrowser throws, so slots are never lost.
            ThumbLimiter.WaitOne();
            try
            {
                CallBrowser(strategy, ctx, connection);
            }
            finally
            {
                ThumbLimiter.Release();
            }
        }

        #endregion


        #region CommandLineUtility calling methods

        /// <summary>
        /// Start Thumbnail taking process on the specified browser
        /// </summary>
        /// <param name="arguments"></param>
        private void CallCommandLineUtility(string arguments)
        {
            //Insufficient deploy
            if (!File.Exists(utilityPath))
                throw new ApplicationException("Insufficient deploy");

            // Runs the utility directly, with no shell or window, no output redirection, and the
            // current process's directory as its working directory.
            ProcessStartInfo psi = new ProcessStartInfo(utilityPath, arguments);
            psi.WorkingDirectory = Environment.CurrentDirectory;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = false;
            psi.RedirectStandardError = false;
            psi.CreateNoWindow = true;
            using (Process process = new Process())
            {
                process.StartInfo = psi;
                process.Start();
                // Blocks the calling thread until the utility exits; the exit code is not read.
                process.WaitForExit();
            }
        }

        #endregion


        /// <summary>
        /// Immediatelly return version
        /// </summary>
        public string Version
        {
            get
            {
                // A fixed string, independent of the build.
                return "0.0.0.999";
            }
        }

        public byte[] GetThumbnail(ThumbStrategy strategy, string AppId, DataLayer.ISessionContext ctx)
        {
            byte[] result = null;
            // The connection lives only for this call and is disposed once the overload that takes
            // it returns.
            using (DataLayer.IConnection connection = new DataLayer.Connection(ctx))
            {
                result = GetThumbnail(strategy, AppId, connection, ctx);
            }
            return result;
        }

        /// <summary>
        /// Starts GetThumbnail asynchronously and returns immediately
        /// </summary>
        public IAsyncResult AsyncGetThumbnail(ThumbStrategy strategy, string AppId, DataLayer.ISessionContext ctx)
        {
            // Binds the three-argument GetThumbnail. BeginInvoke runs it on a thread-pool thread
            // with no callback or state, and the returned IAsyncResult is the caller's only handle
            // to it.
            GetThumbnailDelegate handler = GetThumbnail;
            IAsyncResult result = handler.BeginInvoke(strategy, AppId, ctx, null, null);
            return result;
        }

        #region Get Thumb Markup
        private ThumbMarkup GetThumbMarkup(byte[] bin)
        {
            ThumbMarkup markup = null;
            using (MemoryStream ms = new MemoryStream(bin))
            {
                BinaryFormatter deserializer = new BinaryFormatter();
                // The cast throws InvalidCastException if the bytes hold a different type.
                markup = (ThumbMarkup)deserializer.Deserialize(ms);
            }
            return markup;
        }

        #endregion

        /// <summary>
        /// Return  image that explains why the thumb have not been generated
        /// </summary>
        public byte[] FakeImage(string Message)
        {
            using(MemoryStream ms = new MemoryStream())
            {                
                // The placeholder is always 200 by 200 pixels.
                using (Image image = new Bitmap(200,200))
                {
                    using(Graphics g = Graphics.FromImage(image))
                    {
                        g.Clear(Color.FromArgb((0xF2), (0xF2), (0xF2)));
                        StringFormat sfmt = new StringFormat();
                        sfmt.Alignment = StringAlignment.Center;
                        sfmt.LineAlignment = StringAlignment.Center;
                        Font font = new Font("Arial",12, FontStyle.Regular);
                        Brush brush = new SolidBrush(Color.FromArgb((0x99),(0x99),(0x99)));
                        // Text is drawn only while holding ImageHandlerHelper.TextLock, so
                        // DrawString calls that share that lock run one at a time. The
                        // 160-pixel-wide rectangle leaves 20 pixels on each side, and the message
                        // wraps and centers inside it.
                        lock (SaaS.WebUI.handlers.ImageHandlerHelper.TextLock) g.DrawString(Message, font, brush, new RectangleF(20, 0, 160, 200), sfmt);
                        brush.Dispose();
                        font.Dispose();
                    }
                    image.Save(ms, ImageFormat.Png);                
                }
                return ms.ToArray();
            }            
        }
    }
}
