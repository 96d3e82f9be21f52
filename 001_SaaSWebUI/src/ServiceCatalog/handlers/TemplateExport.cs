/*
 * Handles export and import of request offerings over HTTP, chosen by the "action" parameter.
 * Export actions load offering data through a Connection, write it as indented UTF-8 XML into
 * memory, and send it as a no-cache attachment whose Content-Disposition form depends on the
 * browser. Import reads each uploaded file, either as an older .rof package (only when the
 * "supportrof" global constant is true) or as XML. It then saves every offering as a copy under a
 * fresh template name and replies with one escaped JSON line per saved offering. Any exception
 * ends the request with an HTML body holding the message as escaped JSON.
 */
using DataLayer;
using ExpressionHelper = HEAT.Form.FormServiceController.ExpressionHelper;
using HEAT.Common;
using HEAT.Common.MultiDB;
using HEAT.ExpressionServices;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models.Offering;
using SaaS.HttpShim;
using SaaS.Localization.Infrastructure.Controllers;
using SaaS.WebUI.Action;
using SaaS.WebUI.Context;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.NotFunctional.Request.Offering;
using SaaS.WebUI.Services;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace SaaS.WebUI.ServiceCatalog.handlers
{
    public partial class TemplateExport : SaaSWebHandler, IHttpHandler
    {
        /// <summary>
        /// Starts empty and is used unchanged as the download file name by the
        /// exportIntConnTemplate action.
        /// </summary>
        private string name = "";
        private const string integrationConnectionTable = "Bradalin_def_integration_connection";
        private const string integrationMappingTable = "Bradalin_def_integration_mapping";
        private const string integrationDefTable = "Bradalin_def_integration";
        private const string nameField = "Name";
        /// <summary>
        /// Checks the session and clears the response before choosing an action. An unknown or
        /// missing action leaves an empty response. Errors from any step, including the session
        /// check, are caught at the end and written as {"metaData":{"exception":message}} inside an
        /// HTML body.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            Microsoft.AspNetCore.Http.HttpContext contextShim;

            try
            {
                // The converted context is kept for SaveCopy during import.
                contextShim = ContextConverter.Convert(context);

                // Runs before any data access, so a failed session check goes straight to the
                // catch block and nothing is exported or imported.
                SessionAssert();

                ChangeLogger.SetTxIdInSessionContext(SessionContext);

                HttpRequest request = context.Request;
                HttpResponse response = context.Response;

                response.BufferOutput = true;

                response.BufferOutput = true;

                // Removes anything already buffered, so a download holds only the file bytes and
                // the headers added below.
                response.Clear();
                response.ClearHeaders();

                // A missing action becomes "", which matches no case.
                string action = request.Params["action"] ?? "";

                string filename;
                switch (action)
                {
                    case "export":
                        // Ids are gathered from both the query string and the form. Duplicates are
                        // kept, so one id sent in both places counts twice and takes the
                        // multi-offering path.
                        List<string> offeringDefinitionIDs = new List<string>();
                        //sanitize requests
                        Regex matchHexRegex = new Regex("^[A-Fa-f0-9]*$");
                        // A value is kept only if it has exactly 32 hex characters. The pattern
                        // alone would also match an empty string, so the null and length checks
                        // are needed. For example, a 36-character GUID with dashes is dropped
                        // without any error.
                        string[] idVals = request.QueryString?.GetValues("id") ?? new string[]{};
                        foreach (string val in idVals)
                        {
                            if (!string.IsNullOrEmpty(val) && val.Length == 32 && matchHexRegex.IsMatch(val))
                            {
                                offeringDefinitionIDs.Add(val);
                            }
                        }
                        foreach (string val in request.Form?.GetValues("id") ?? new string[] { })
                        {
                            if (!string.IsNullOrEmpty(val) && val.Length == 32 && matchHexRegex.IsMatch(val))
                            {
                                offeringDefinitionIDs.Add(val);
                            }
                        }

                        // With no valid id the handler returns, leaving the cleared, empty
                        // response.
                        if (offeringDefinitionIDs.Count == 0)
                        {
                            return;
                        }

                        OfferingDefinitionZipData[] dataR;

                        using (Connection con = new Connection(SessionContext))
                        {
                            // A single offering is named after its localized template name,
                            // falling back to TempateName when that is empty, plus ".rox".
                            if (offeringDefinitionIDs.Count == 1)
                            {
                                OfferingDefinition od = new OfferingDefinition(offeringDefinitionIDs[0], SessionContext, new LocalizationBaseController(), WorkflowController.ExportWorkflow, con, true);

                                dataR = new [] { od.GetOfferingData(SessionContext, con) };
                                filename = (string.IsNullOrEmpty(od.LocalizedTemplateName) ? od.TempateName : od.LocalizedTemplateName) + ".rox";
                            }
                            else
                            {
                                // Several offerings are fetched in one call with a shared offering
                                // context and get a fixed file name.
                                OfferingContext offeringContext = Utility.GetOfferingContext(SessionContext, con, new LocalizationBaseController());
                                dataR = OfferingDefinition.GetOfferingData(SessionContext, con, offeringContext, WorkflowController.ExportWorkflow, offeringDefinitionIDs.ToArray());
                                filename = filename = "selected-request-offerings.rox";
                            }
                        }

                        // The XML is built fully in memory, so the byte array is complete before
                        // any header is written.
                        MemoryStream msR = new MemoryStream();

                        // The using block disposes the writer, which flushes it, before ToArray
                        // reads the stream. Reading earlier could miss buffered XML.
                        using (XmlWriter wR = XmlWriter.Create(msR, new XmlWriterSettings { Encoding = System.Text.Encoding.UTF8, Indent = true, IndentChars = " " }))
                        {
                            ObjectSerializer.SerializeToXml<OfferingDefinitionZipData>(OfferingDefinitionSerializer.SerializeToXml, wR, "Offerings", dataR);
                        }

                        byte[] dataRAsByteArray = msR.ToArray();
                        msR.Flush();
                        msR.Close();

                        string headerValue;
                        // IE 7 and 8 get a percent-escaped plain filename and Safari gets the raw
                        // name. Other browsers get the RFC 2231 filename* form, so "Über.rox"
                        // becomes filename*=UTF-8''%C3%9Cber.rox.
                        if (request.Browser.Browser == "IE" && (request.Browser.Version == "7.0" || request.Browser.Version == "8.0"))
                        {
                            headerValue = "attachment; filename=" + Uri.EscapeDataString(filename);
                        }
                        else if (request.Browser.Browser == "Safari")
                        {
                            headerValue = "attachment; filename=" + filename;
                        }
                        else
                        {
                            headerValue = CreateRfc2231HeaderValue(filename);
                        }

                        response.AddHeader("Content-Disposition", headerValue);
                        response.AddHeader("Pragma", "no-cache");
                        response.AddHeader("Cache-Control", "no-cache");
                        response.ContentType = "text/xml";
                        response.HeaderEncoding = Encoding.UTF8;
                        // After the bytes are flushed, SuppressContent and CompleteRequest keep
                        // later pipeline output from being added to the downloaded file.
                        response.BinaryWrite(dataRAsByteArray);
                        response.Flush();
                        response.SuppressContent = true;
                        HttpContext.Current.ApplicationInstance.CompleteRequest();

                        break;
                    // Passing null instead of an id list fetches every offering. The XML root here
                    // is "RequestOfferings", while the selected-id export uses "Offerings".
                    case "exportall":
                        OfferingDefinitionZipData[] offeringDefinitionZipData;
                        using (Connection con = new Connection(SessionContext))
                        {
                            OfferingContext offeringContext = Utility.GetOfferingContext(SessionContext, con, new LocalizationBaseController());
                            offeringDefinitionZipData = OfferingDefinition.GetOfferingData(SessionContext, con, offeringContext,
                                WorkflowController.ExportWorkflow, null);
                        }

                        MemoryStream ms = new MemoryStream();

                        using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = System.Text.Encoding.UTF8, Indent = true, IndentChars = " " }))
                        {
                            ObjectSerializer.SerializeToXml<OfferingDefinitionZipData>(OfferingDefinitionSerializer.SerializeToXml, w, "RequestOfferings", offeringDefinitionZipData);
                        }

                        filename = "all-request-offerings.rox";

                        var dataToBeExported = ms.ToArray(); // to download

                        if (request.Browser.Browser == "IE" && (request.Browser.Version == "7.0" || request.Browser.Version == "8.0"))
                        {
                            headerValue = "attachment; filename=" + Uri.EscapeDataString(filename);
                        }
                        else if (request.Browser.Browser == "Safari")
                        {
                            headerValue = "attachment; filename=" + filename;
                        }
                        else
                        {
                            headerValue = CreateRfc2231HeaderValue(filename);
                        }

                        response.AddHeader("Content-Disposition", headerValue);
                        response.AddHeader("Pragma", "no-cache");
                        response.AddHeader("Cache-Control", "no-cache");
                        response.ContentType = "text/xml";
                        response.HeaderEncoding = Encoding.UTF8;
                        response.BinaryWrite(dataToBeExported);
                        response.Flush();
                        response.SuppressContent = true;
                        HttpContext.Current.ApplicationInstance.CompleteRequest();
                        break;
                    case "import":
                        ServiceReqTemplateController.GetNameFieldSize(SessionContext);
                        StringBuilder results = new StringBuilder();
                        // Declared outside the file loop, so when the constant is absent the value
                        // from an earlier file carries over.
                        bool supportRof = false;
                        for (int i = 0; i < request.Files.Count; i++)
                        {
                            HttpPostedFile file = request.Files[i];

                            // One empty upload throws for the whole request. Files earlier in the
                            // loop have already been saved by then, and later files are skipped.
                            if (file.ContentLength == 0)
                            {
                                throw new Exception(S._S("Uploaded File has no Content!"));
                            }

                            string fileExt = file.FileName == null ? null : Path.GetExtension(file.FileName);

                            OfferingDefinitionZipData[] dataLst = null;

                            // The block is entered for .rof files or any seekable stream, but only
                            // .rof files do work inside the try.
                            if (String.Compare(fileExt.Trim().ToLower(), ".rof", true) == 0 || file.InputStream.CanSeek)
                            {
                                try
                                {
                                    if (fileExt.Trim().ToLower() == ".rof")
                                    {
                                        List<GlobalConstant> allConstants = GlobalConstantController.getAllGlobalConstants(SessionContext);
                                        if (allConstants.Any(constant => constant.Name.Trim().ToLower() == "supportrof"))
                                        {
                                            // The constant's Value must convert to a boolean. If
                                            // it can't, the exception is caught below and rethrown
                                            // as the wrong-format message, because the file is
                                            // .rof.
                                            supportRof = Convert.ToBoolean(allConstants.Find(constant => constant.Name.Trim().ToLower() == "supportrof").Value);
                                        }

                                        if (supportRof)
                                        {
                                            OfferingDefinitionZipData oreturn = OfferingDefinition.GetOfferingDefinitionZipData(file.InputStream);
                                            if (oreturn != null)
                                            {
                                                dataLst = new OfferingDefinitionZipData[1] { oreturn };
                                            }
                                        }
                                        else
                                        {
                                            // Unsupported .rof files only write a message and
                                            // leave dataLst null. The XML branch skips .rof files,
                                            // so the loop moves on to the next file.
                                            string isrofnoMatch = S._S("Unsupported file extension.  Request Offering format of rof is from an earlier version of the application.  Please contact your System Administrator.");
                                            context.Response.Write("<html><body>" + isrofnoMatch + "<body></html>");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A seekable non-.rof stream is rewound so the XML parse below
                                    // starts at byte zero. Every other failure is wrapped with a
                                    // user-facing message, keeping the original as the inner
                                    // exception.
                                    if (file.InputStream.CanSeek && fileExt.Trim().ToLower() != ".rof")
                                    {
                                        file.InputStream.Seek(0, SeekOrigin.Begin);
                                    }
                                    else
                                    {
                                        throw new Exception(
                                            S._S("Wrong file format or file extension. Probably you tried to import Request Offering from earlier version of the application which is no longer supported for the current version."), ex);
                                    }
                                }
                            }

                            // Non-.rof files are read as XML, and each child element of the root
                            // is deserialized into one offering.
                            if (dataLst == null && (fileExt.Trim().ToLower() != ".rof"))
                            {
                                var xml = XElement.Load(file.InputStream);
                                dataLst = OfferingDefinitionSerializer.Deserialize(xml.Elements());
                            }

                            // Files that yield no offerings are skipped without output.
                            if (dataLst == null || dataLst.Length == 0)
                            {
                                continue;
                            }

                            Microsoft.AspNetCore.Http.HttpContext section = ContextConverter.Convert(context);
                            foreach (OfferingDefinitionZipData data in dataLst)
                            {
                                OfferingDefinition od = new OfferingDefinition(data, SessionContext);

                                // GetNewTemplateName may return a different name than the stored
                                // one. When it does, the translations of the "Name" field are
                                // cleared so they no longer show the original template name.
                                string newTemplateName = RequestOfferingMetadataUpdate.GetNewTemplateName(od.TempateName, true, this.SessionContext, null);

                                if (!newTemplateName.Equals(od.TempateName))
                                {
                                    clearNameTranslations(data.TemplateData.dctTranslations.FieldTranslations);
                                }

                                SessionContext sessionContext1 = new SessionContext(section);
                                // SaveCopy receives factories for action execution, expression
                                // parsing and workflow updates. The expression parser is bound to
                                // this request's session context with the "ServiceReqTemplate#"
                                // prefix and the manager-portal evaluation context. The returned
                                // id is reported back to the client.
                                string id = od.SaveCopy(new LocalizationBaseController(), newTemplateName, new Func<IExecuteAction>(() => new ExecuteAction()), new Func<string, DataLayer.ISessionContext, MetaDataDefinition.Revisions.R1.ExpressionMetaData>((expression, _) => ExpressionHelper.ParseExpression(expression, string.Empty, "ServiceReqTemplate#", (string)null, sessionContext1, false, DataLayer.ExpressionFunction.EvalContext.ManagerPortal)), new System.Action<string, DataLayer.IConnection, DataLayer.ISessionContext>(OfferingDefinitionUtils.UpdateWorkflowTrigger), new Func<DataLayer.ISessionContext, DataLayer.IConnection, string, string, string, string, string>(OfferingDefinitionUtils.UpdateWorkflow), sessionContext1, contextShim);
                                JSObject jsObject = new JSObject()
                                {
                                    {
                                        "name",
                                        newTemplateName
                                    },
                                    {
                                        "id",
                                        id
                                    }
                                };
                                // Each saved offering adds one line such as
                                // {"name":"Copy","id":"…"} after markup escaping.
                                results.AppendLine(EscapeMarkupCharacters(jsObject.ToString()));
                            }
                        }

                        response.ContentType = "text/html";
                        response.Write("<html><body>" + results.ToString() + "<body></html>");
                        break;
                    // Only the first "id" value is used, and unlike export it is not checked
                    // against the hex pattern. The package text is sent as UTF-8 bytes under the
                    // file name held in the name field.
                    case "exportIntConnTemplate":
                        string[] intConvalues = request.QueryString?.GetValues("id");
                        if (intConvalues == null)
                        {
                            intConvalues = new string[] { };
                        }
                        string[] iarray = intConvalues;
                        if (iarray.Length == 0 || string.IsNullOrEmpty(iarray[0]))
                            return;

                        byte[] ibyte = Encoding.UTF8.GetBytes(this.exportPackage(iarray[0],SessionContext));

                        string intConheaderValue;
                        if (request.Browser.Browser == "IE" && (request.Browser.Version == "7.0" || request.Browser.Version == "8.0"))
                        {
                            intConheaderValue = "attachment; filename=" + Uri.EscapeDataString(this.name);
                        }
                        else if (request.Browser.Browser == "Safari")
                        {
                            intConheaderValue = "attachment; filename=" + this.name;
                        }
                        else
                        {
                            intConheaderValue = CreateRfc2231HeaderValue(this.name);
                        }

                        response.AddHeader("Content-Disposition", intConheaderValue);
                        response.AddHeader("Pragma", "no-cache");
                        response.AddHeader("Cache-Control", "no-cache");
                        response.ContentType = "text/xml";
                        response.HeaderEncoding = Encoding.UTF8;
                        response.BinaryWrite(ibyte);
                        response.Flush();
                        response.SuppressContent = true;
                        HttpContext.Current.ApplicationInstance.CompleteRequest();
                        break;
                }
            }
            catch (Exception ex)
            {
                context.Response.Write("<html><body>" +
                                       EscapeMarkupCharacters((new JSObject {{"metaData", new JSObject {{"exception", ex.Message}}}}).ToString()) +
                                       "<body></html>");
            }
        }
        private static string EscapeMarkupCharacters(string script)
        {
            if (string.IsNullOrEmpty(script))
            {
                return script;
            }
            return script.Replace("&", "\\u0026").Replace("<", "\\u003c").Replace(">", "\\u003e");
        }

        /// <summary>
        /// Only entries whose FieldName equals "Name" lose their translations; entries for other
        /// fields are left untouched.
        /// </summary>
        private void clearNameTranslations(List<FieldTranslation> fieldTranslations)
        {
            foreach (var fieldTranslation in fieldTranslations)
            {
                if (fieldTranslation.FieldName.Equals(TemplateExport.nameField))
                {
                    fieldTranslation.Translations.Clear();
                }
            }
        }
        #region IHttpHandler Members

        public bool IsReusable
        {
            // Return false in case your Managed Handler cannot be reused for another request.
            // Usually this would be false in case you have some state information preserved per request.
            get { return false; }
        }

        #endregion

        /// <summary>
        /// Encodes the name as UTF-8 and keeps the allowed bytes as characters, percent-encoding
        /// every other byte. For example, "a b.rox" gives "attachment; filename*=UTF-8''a%20b.rox".
        /// </summary>
        private static string CreateRfc2231HeaderValue(string filename)
        {
            StringBuilder builder = new StringBuilder("attachment; filename*=UTF-8''");
            foreach (byte filenameByte in Encoding.UTF8.GetBytes(filename))
            {
                if (IsByteValidHeaderValueCharacter(filenameByte))
                {
                    builder.Append((char)filenameByte);
                }
                else
                {
                    AddByteToStringBuilder(filenameByte, builder);
                }
            }

            return builder.ToString();
        }

        private const string HexDigits = "0123456789ABCDEF";
        /// <summary>
        /// digit must be 0 to 15, or the indexer throws.
        /// </summary>
        private static void AddHexDigitToStringBuilder(int digit, StringBuilder builder)
        {
            builder.Append(HexDigits[digit]);
        }

        /// <summary>
        /// Writes '%' then the high and low nibble in upper-case hex. For example, byte 195 gives
        /// 195&gt;&gt;4 = 12 ('C') and 195%16 = 3, so "%C3".
        /// </summary>
        private static void AddByteToStringBuilder(byte b, StringBuilder builder)
        {
            builder.Append('%');

            int intValue = (int)b;
            AddHexDigitToStringBuilder(intValue >> 4, builder);
            AddHexDigitToStringBuilder(intValue % 16, builder);
        }

        /// <summary>
        /// Keeps ASCII letters, digits and the listed punctuation. Space, quotes, other punctuation
        /// and every byte of 128 or above return false and are percent-encoded.
        /// </summary>
        private static bool IsByteValidHeaderValueCharacter(byte b)
        {
            if (48 <= b && b <= 57)
            {
                // Digits
                return true;
            }
            if (97 <= b && b <= 122)
            {
                // Lower case characters
                return true;
            }
            if (65 <= b && b <= 90)
            {
                // Upper case characters
                return true;
            }

            switch (b)
            {
                case 33: // !
                case 36: // $
                case 38: // &
                case 43: // +
                case 45: // -
                case 46: // .
                case 58: // :
                case 95: // _
                case 126: // ~
                    return true;
            }

            return false;
        }
    }
}
