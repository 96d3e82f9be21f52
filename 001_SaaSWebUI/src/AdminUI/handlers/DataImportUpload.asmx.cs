/*
 * Accepts uploaded files over HTTP and handles one of three kinds, chosen by which form field
 * names the file: data-import files are validated, locked and saved against an upload record; XSLT
 * and repository files are validated and read, then their text is sent back to the caller.
 * ProcessRequest does the field and extension checks, ReadInputStream reads the posted bytes, and
 * GetLoggingContext supplies the logging context. Every reply is a JSON answer inside a textarea
 * element, served as text/html. Any failure is logged and added to the request's errors.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Script.Serialization;
using System.Data;
using System.Linq;

using SaaS.Shared;
using SaaS.Shared.Extensions;

using DataLayer;
using ServiceManager.Logging;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.AdminUI.handlers
{
    /// <summary>
    /// Upload handler for data import, XSLT and repository files.
    /// </summary>
    public class DataImportUpload : IHttpHandler
    {
        /// <summary>
        /// Since IsReusable returns true, ASP.NET may reuse one instance across requests, and this
        /// logger goes with it.
        /// </summary>
        private readonly LogAccess _logAccess = new LogAccess();

        #region IHttpHandler Members
        public bool IsReusable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Processes the request.
        /// </summary>
        /// <param name="context">Context</param>
        public void ProcessRequest(HttpContext context)
        {
            // These are declared outside the try so the catch can see the upload id and any bytes
            // already read.
            var filenameActual = string.Empty;
            var uploadRecId = string.Empty;
            byte[] filedata = null;
            // The session context is converted once, before the try, so the failure path can build
            // a SessionContext from it.
            var sessionContext = SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current);
            try
            {
                // The branch is chosen by the first non-empty field among inputFile, xsltFile and
                // repositoryFile. If none of them is set, or no file was posted, nothing is
                // written to the response.
                if (context.Request.Files.Count > 0 && (!String.IsNullOrEmpty(context.Request.Params["inputFile"])))
                {
                    filenameActual = context.Request.Params["inputFile"].ToLower();
                    // The extension runs from the last dot to the end. "Data.XLSX" gives ".xlsx".
                    // A name with no dot makes LastIndexOf return -1, which is clamped to 0, so
                    // the whole name ("readme") becomes the extension and fails the check.
                    var ext = filenameActual.Substring(Math.Max(0, filenameActual.LastIndexOf(".")));
                    // The accepted extensions are .csv, .xml and anything starting with .xls, such
                    // as .xls, .xlsx or .xlsm.
                    if (!ext.Equals(".csv") && !ext.Equals(".xml") && !ext.StartsWith(".xls"))
                    {
                        throw new Exception(String.Format("File extension ({0}) is not a Valid Data Import File.", ext));
                    }

                    var xmlType = context.Request.Params["xmlType"];
                    // An xmlType of "1" narrows the allowed extensions to .xml alone.
                    if (xmlType != null && xmlType.Equals("1") && !ext.Equals(".xml"))
                    {
                        throw new Exception(String.Format("File extension ({0}) is not a Valid Data Import File.", ext));
                    }

                    uploadRecId = context.Request.Params["id"];
                    // Without an id the handler returns an empty response, before any lock or
                    // save.
                    if (string.IsNullOrEmpty(uploadRecId))
                    {
                        return;
                    }

                    SessionContext sc = new SessionContext(sessionContext);
                    // The lock comes before the read. From here on, any exception reaches the
                    // catch with uploadRecId set.
                    Services.IntegrationController.LockUploadFile(uploadRecId, sc);
                    filedata = ReadInputStream(context);
                    Services.IntegrationController.SaveUploadFile(uploadRecId, filedata, sc, false);
                    context.Response.ContentType = "text/html";
                    var returnResults = new UploadAnswer<bool, string>(true, "Your file has been uploaded");
                    System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    context.Response.Write("<textarea>" + serializer.Serialize(returnResults) + "</textarea>");
                }
                else if (context.Request.Files.Count > 0 && (!String.IsNullOrEmpty(context.Request.Params["xsltFile"])))
                {
                    filenameActual = context.Request.Params["xsltFile"].ToLower();
                    var ext = filenameActual.Substring(Math.Max(0, filenameActual.LastIndexOf(".")));
                    // An xsltAdd value of "true" allows only .xsl. Any other value allows .xslt or
                    // .xsl.
                    if (context.Request.Params["xsltAdd"].Equals("true"))
                    {
                        if (!ext.Equals(".xsl"))
                        {
                            throw new Exception(String.Format("File extension must be XSL."));
                        }
                    }
                    else
                    {
                        if ((!ext.Equals(".xslt")) && (!ext.Equals(".xsl")))
                        {
                            throw new Exception(String.Format("File extension ({0}) is not a Valid XSLT File.", ext));
                        }
                    }
                    filedata = ReadInputStream(context);
                    // The bytes are decoded with the system default code page and returned in the
                    // answer. This branch stores nothing.
                    var xsltData = System.Text.Encoding.Default.GetString(filedata);
                    context.Response.ContentType = "text/html";
                    var returnResults = new XsltUploadAnswer<bool, string, string>(true, "Your XSLT file has been uploaded", xsltData);
                    System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    context.Response.Write("<textarea>" + serializer.Serialize(returnResults) + "</textarea>");
                }
                else if (context.Request.Files.Count > 0 && (!String.IsNullOrEmpty(context.Request.Params["repositoryFile"])))
                {
                    filenameActual = context.Request.Params["repositoryFile"].ToLower();
                    var ext = filenameActual.Substring(Math.Max(0, filenameActual.LastIndexOf(".")));
                    // The extension must match an entry exactly, so ".js" passes but ".jsx" does
                    // not.
                    if (!(".wsdl,.asmx,.svc,.wcf,.wsx,.jws,.js,.txt,.xml,.json,.html,.htm,.xhtml").Split(',').Contains(ext))
                    {
                        throw new Exception(String.Format("File extension ({0}) is not a valid WSDL or script file.", ext));
                    }
                    filedata = ReadInputStream(context);
                    var repoData = System.Text.Encoding.Default.GetString(filedata);
                    context.Response.ContentType = "text/html";
                    var returnResults = new RepositoryUploadAnswer<bool, string, string>(true, "Your repository file has been uploaded", repoData);
                    System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    context.Response.Write("<textarea>" + serializer.Serialize(returnResults) + "</textarea>");
                }
            }
            catch (Exception ex)
            {
                // lets update the upload rec in the event of a failure.
                if (!string.IsNullOrEmpty(uploadRecId))
                {
                    // filedata is still null if validation or the read failed. It holds the bytes
                    // if the failure came at SaveUploadFile or later.
                    Services.IntegrationController.SaveUploadFile(uploadRecId, filedata, new SaaS.WebUI.SessionContext(sessionContext), false);
                }

                _logAccess.LogError(SubSystemID.WEB_UI, GetLoggingContext(), ex);
                // No textarea answer is written on failure, only this request error with the
                // prefixed message.
                context.AddError(new Exception("Upload File Failed...\n\r\n\r- " + ex.Message));
            }
        }

        /// <summary>
        /// Read packet from input stream.
        /// </summary>
        /// <param name="context">Input stream.</param>
        private byte[] ReadInputStream(HttpContext context)
        {
            try
            {
                var request = context.Request;
                // The value is compared in bytes, and 0 or less skips the check. A limit of
                // 4194304 reports "4 MB". Integer division makes a limit of 5000000 also report 4.
                var maxFileSizeMB = Global.GetMaxRequestLengthBytes(context);
                if (maxFileSizeMB > 0 && request.Files[0].InputStream.Length > maxFileSizeMB)
                {
                    throw new Exception(string.Format("File cannot exceed {0} MB", maxFileSizeMB / (1024 * 1024)));
                }

                // The buffer is sized to the full stream length, so the whole file is held in
                // memory.
                byte[] buffer = new byte[request.Files[0].InputStream.Length];
                int offset = 0;
                while (offset < buffer.Length)
                {
                    // Read may return fewer bytes than asked, so the loop continues from the new
                    // offset. A return of 0 before the buffer fills is treated as an error.
                    int read = request.Files[0].InputStream.Read(buffer, offset, buffer.Length - offset);
                    if (read <= 0)
                    {
                        throw new Exception("Unexpected end of input stream.");
                    }
                    offset += read;
                }
                return buffer;
            }
            catch (Exception ex)
            {
                var message = "Input stream read error - " + ex.Message;
                _logAccess.LogError(SubSystemID.WEB_UI, GetLoggingContext(), ex, message);
                // The rethrown exception carries only the message text. ProcessRequest's catch
                // then logs it a second time.
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Write packet to output stream.
        /// </summary>
        /// <param name="filePath">Path of output file.</param>
        /// <param name="data">Output data.</param>
        private void WriteOutputStream(string filePath, byte[] data)
        {
            try
            {
                // FileMode.CreateNew throws if the file already exists, and that exception goes
                // through the catch below.
                using (var fs = new System.IO.FileStream(filePath, FileMode.CreateNew))
                {
                    fs.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                var message = "Output stream write error - " + ex.Message;
                _logAccess.LogError(SubSystemID.WEB_UI, GetLoggingContext(), ex, message);
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Retrieves an instance of logging context using defualt values.
        /// </summary>
        /// <returns>An instane of the logging context.</returns>
        private static LoggingContext GetLoggingContext()
        {
            // The context is rebuilt from the current request on each call.
            SessionContext sessionContext = new SessionContext(SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current));
            return new LoggingContext(sessionContext.ApplicationID());
        }
        #endregion
    }
}
