/*
 * Does the work of an asynchronous image upload. It reads the first posted file into memory, saves
 * it through the image manager and answers with JSON, or logs the failure and writes an error
 * answer. The state argument carries the request context and the completion callback. Whatever
 * happens, the finally block marks the result completed, releases waiters and then calls back, in
 * that order.
 */
using System;
using System.IO;
using System.Web;
using AppServer.Common;
using HEAT.ImageManager;
using JsonReadWrite;
using ServiceManager.Logging;

namespace SaaS.WebUI.handlers
{
    public partial class ImageUploadHandler
    {
        private partial class ImageUploadHandlerResult
        {
            private void PerformInsert(object state)
            {
                // State must be an object array with the context at index 0 and the callback at
                // index 1, and the callback may be null.
                var args = (object[])state;
                var context = (HttpContextExtended)args[0];
                var callback = (AsyncCallback)args[1];
                try
                {
                    HttpFileCollection files = context.Request.Files;
                    if (files.Count == 0)
                    {
                        throw new Exception(S._S("No files uploaded"));
                    }

                    HttpPostedFile file = files[0];
                    // GetFileName keeps only the last path segment of the name the client sent.
                    string name = Path.GetFileName(file.FileName);
                    byte[] data = new byte[file.ContentLength];
                    int read = 0;
                    // Read may return fewer bytes than asked for, so reading repeats until the
                    // buffer is full or the stream ends.
                    while (read < data.Length)
                    {
                        int n = file.InputStream.Read(data, read, data.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }

                    ImageManagerController.SaveImage(name, data, context.SessionContext, imageManagerUseDB);
                    WriteSuccessResponse(name, context.Response);
                }
                catch (Exception ex)
                {
                    new LogAccess().LogError(SubSystemID.SERVICE_API, LoggingContext.FromSessionContext(context.SessionContext), ex, "ImageUploadHandler - image upload failed");
                    WriteErrorResponse(ex, context.Response);
                }
                finally
                {
                    // The flag is written before the event is set, so a waiter that wakes sees it;
                    // the callback receives this result object.
                    System.Threading.Thread.VolatileWrite(ref completed, 1);
                    completedEvent.Set();
                    callback?.Invoke(this);
                }
            }

            private static void WriteSuccessResponse(string name, HttpResponse response)
            {
                // Clear drops any buffered output, so the body holds only the JSON, for example
                // {"success":true,"name":"a.png"}.
                response.Clear();
                TextWriterJsonSink sink = new TextWriterJsonSink();
                sink.Writer = response.Output;

                sink.StartJson();
                sink.StartAttribute("success");
                sink.PutValue(true);
                sink.StartAttribute("name");
                sink.PutValue(name);
                sink.EndJson();
            }
        }
    }
}
