/*
 * Receives an uploaded metadata package in an ASP.NET handler and previews, validates or applies
 * it, sending the outcome back as an HTML-encoded JSObject inside a small HTML body.
 * ProcessRequest checks the upload, its extension and the opFlag and showDetail parameters, and
 * passes preview requests to PackageImpactSummaryHandler. Other requests are routed by stream
 * size. Above 30 MB, SplitPackage cuts the XML into Package-rooted chunks that ProcessPackages
 * verifies and passes to ValidateOrApplyPackages. Smaller files are loaded whole by
 * ProcessPackage, which calls MetadataManager.ApplyPatch itself. Both paths set a thread-level
 * database command timeout before patching, reset it to 0 and clear session additional data
 * afterwards, and end with CheckandUpdateNonMatchConditionsWarnings, which moves
 * non-matched-condition warnings under their own key.
 */
using DataLayer;
using ServiceManager.Common;
using ServiceManager.Logging;
using ServiceManager.OM;
using ServiceManager.ReportTask;
using ServiceManager.ServiceCatalog.Shared.ObjectActionType;
using ServiceManager.ServiceCatalog.Shared.TechnicalServiceClassificationType;
using ServiceMangerWebService;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using SaaS.WebUI.AdminUI.metadata;
using SaaS.WebUI.Context;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.HTML5Components.SharedServices;
using SaaS.WebUI.Management;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.MetadataServices.PredicateOrMatchedTenantId;
using SaaS.WebUI.Services;
using SaaS.WebUI.UI.Pages.Inc;

namespace SaaS.WebUI.AdminUI.handlers
{
    /// <summary>
    /// IsReusable is false, so ASP.NET creates a new instance for each request and the logAccess
    /// field is not shared between requests.
    /// </summary>
    public class SplittedPackageImportHandler : SaaSWebHandler, IHttpHandler
    {
        /// <summary>
        /// Used only in the catch blocks of ProcessPackages and ProcessPackage, which log the
        /// exception under SubSystemID.SYSTEM.
        /// </summary>
        private readonly ServiceManager.Logging.LogAccess logAccess = new ServiceManager.Logging.LogAccess();

        /// <summary>
        /// Failures found here are reported with the same four keys as a patch result, with
        /// completed and applied set to false and the messages placed under errors. The JSObject
        /// text is HTML-encoded inside html and body tags and sent as text/html rather than as a
        /// JSON content type.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            SessionAssert();
            var httpContext = global::SaaS.WebUI.Context.ContextConverter.Convert(context);
            HttpResponse response = context.Response;
            // Output is buffered and both body and headers are cleared, so only the single wrapper
            // written below reaches the client.
            response.BufferOutput = true;
            response.Clear();
            response.ClearHeaders();
            response.ContentType = "text/html";
            JSObject returnObject = new JSObject();
            // Despite its name, this list is placed under the errors key in every failure object
            // built in this method.
            var warnings = new List<string>();
            var sessionContext = new SessionContext(httpContext);
            //Find file first to process

            string inputFile = context.Request.Params["inputFile"];

            // Both a posted file and the inputFile parameter are required. The extension check and
            // the displayed name use the parameter, not the posted file's own name.
            if ((context.Request.Files.Count == 0) || (string.IsNullOrEmpty(inputFile)))
            {
                warnings.Add("No package file provided");

                returnObject = new JSObject
                {
                    { LogConstants.completed, false },
                    { LogConstants.applied, false },
                    { LogConstants.errors, warnings },
                    { LogConstants.warnings, new string[]{} }
                };
                response.Write("<html><body>" + HttpUtility.HtmlEncode(returnObject?.ToString()) + "<body></html>");
                return;
            }

            // Example: "My.Pkg.MetadataPatch" has its last dot at index 6, so the extension is
            // ".metadatapatch". A name without a dot gets an empty extension, which the next check
            // rejects.
            int extensionIndex = inputFile.LastIndexOf(".", StringComparison.InvariantCulture);
            string fExtension = extensionIndex >= 0 ? inputFile.ToLowerInvariant().Substring(extensionIndex) : string.Empty;

            // The extension was lowercased before this ordinal comparison, so its letter case in
            // the upload does not matter.
            if (!fExtension.Equals(".metadatapatch") && !fExtension.Equals(".metadatapackage"))
            {
                warnings.Add(string.Format("The selected package file ({0}) is not a valid package.", inputFile));

                returnObject = new JSObject
                {
                    { LogConstants.completed, false },
                    { LogConstants.applied, false },
                    { LogConstants.errors, warnings },
                    { LogConstants.warnings, new string[]{} }
                };
                response.Write("<html><body>" + HttpUtility.HtmlEncode(returnObject?.ToString()) + "<body></html>");
                return;
            }

            //Use the string to verify if it is for verify or activate
            string opFlag = context.Request.Params["opFlag"];

            // Without an opFlag the request validates and then applies, so an upload with no flag
            // changes data once validation reports no errors.
            if (string.IsNullOrEmpty(opFlag))
            {
                opFlag = LogConstants.validateNapply;
            }

            string fileName = inputFile;

            // Only backslashes are treated as separators. "C:\dir\a.metadatapackage" becomes
            // "a.metadatapackage", while a name with forward slashes is kept whole.
            if (inputFile.Contains("\\"))
            {
                fileName = inputFile.Substring(inputFile.LastIndexOf("\\", StringComparison.InvariantCulture) + 1);
            }

            bool showDetail = false;
            string showDetailValue = context.Request.Params["showDetail"];

            if (!string.IsNullOrEmpty(showDetailValue))
            {
                // bool.Parse accepts "true" or "false" in any letter case, with surrounding
                // whitespace. Any other text throws FormatException, which nothing in this method
                // catches.
                showDetail = bool.Parse(showDetailValue);
            }

            //another preview will handle this call now
            if (opFlag == LogConstants.preview)
            {
                try
                {
                    // Preview reads the posted stream directly with no size-based split. Any
                    // exception from the summary becomes a single error entry.
                    returnObject = PackageImpactSummaryHandler.GetPackageImpactDetails(context.Request.Files[0].InputStream, sessionContext,
                        showDetail, fileName);
                }
                catch (Exception cex)
                {
                    warnings.Add(string.Format("The selected package file ({0}) run inro error - {1}.", inputFile, cex.Message));

                    returnObject = new JSObject
                    {
                        { LogConstants.completed, false },
                        { LogConstants.applied, false },
                        { LogConstants.errors, warnings },
                        { LogConstants.warnings, new string[]{} }
                    };
                }
                response.Write("<html><body>" + HttpUtility.HtmlEncode(returnObject?.ToString()) + "<body></html>");
            }
            else
            {
                decimal packagesize = 0;
                try
                {
                    // The size is a decimal number of megabytes and decides the split below. A
                    // failure to read the stream ends the request with an error.
                    packagesize = GetPostedPackageSize(context.Request.Files[0]);
                }
                catch (Exception cex)
                {
                    warnings.Add(string.Format("The selected package file ({0}) cannot be read by the server: {1}.", inputFile, cex.Message));

                    returnObject = new JSObject
                    {
                        { LogConstants.completed, false },
                        { LogConstants.applied, false },
                        { LogConstants.errors, warnings },
                        { LogConstants.warnings, new string[]{} }
                    };
                    response.Write("<html><body>" + HttpUtility.HtmlEncode(returnObject?.ToString()) + "<body></html>");
                    return;
                }
                try
                {
                    // Example: a 45 MB upload is split into chunks, while a 12 MB upload is loaded
                    // as one document.
                    if (packagesize > 30)
                    {
                        List<XmlDocument> xmlDocuments = new List<XmlDocument>();
                        // SplitPackage reads the stream to its end and then disposes its
                        // StreamReader, which also closes the posted stream.
                        xmlDocuments = SplitPackage(context.Request.Files[0].InputStream);
                        returnObject = ProcessPackages(xmlDocuments, showDetail, fileName, opFlag, sessionContext);
                    }
                    else
                    {
                        var xmlDocument = new XmlDocument();
                        xmlDocument.Load(context.Request.Files[0].InputStream);
                        returnObject = ProcessPackage(xmlDocument, showDetail, fileName, opFlag, sessionContext);
                    }
                }
                catch (XmlException xex)
                {
                    warnings.Add(string.Format("The selected package file ({0}) does not contain a patch content: {1}.", inputFile, xex.Message));

                    returnObject = new JSObject
                    {
                        { LogConstants.completed, false },
                        { LogConstants.applied, false },
                        { LogConstants.errors, warnings },
                        { LogConstants.warnings, new string[]{} }
                    };
                }
                response.Write("<html><body>" + HttpUtility.HtmlEncode(returnObject?.ToString()) + "<body></html>");
            }
        }

        /// <summary>
        /// Returns 0 when the file or its stream is null. For a stream longer than 512 bytes,
        /// Math.Round of length/1024 reaches 1 (decimal rounding takes 0.5 to 0), and the length is
        /// converted to megabytes. Example: 47,185,920 bytes / 1024 / 1024 = 45.
        /// </summary>
        private decimal GetPostedPackageSize(HttpPostedFile packagefile)
        {
            decimal retsize = 0;
            if (packagefile?.InputStream != null)
            {
                retsize = packagefile.InputStream.Length;
                if (Math.Round((retsize) / 1024) >= 1)
                {
                    retsize = retsize / 1024 / 1024;
                }
            }

            return retsize;
        }

        /// <summary>
        /// ASCII encoding gives one byte per character, so the length equals the string's character
        /// count. The division is on a long, so it truncates before the comparison: the result is
        /// true only from 7 MiB (7,340,032 characters) upward, and 6.9 MiB truncates to 6 and gives
        /// false. Null or empty input gives false.
        /// </summary>
        private bool IsPackageSizePassed(string str)
        {
            bool retIsPackagesizePassed = false;
            if (!string.IsNullOrEmpty(str))
            {
                retIsPackagesizePassed =
                    ((decimal)(new MemoryStream(Encoding.ASCII.GetBytes(str)).Length / 1024 / 1024)) > 6; //chevck in MB
            }

            return retIsPackagesizePassed;
        }
        /// <summary>
        /// Cuts the package root's children into consecutive chunks, each a full XML document under
        /// a rebuilt Package root. A chunk closes once its text reaches the IsPackageSizePassed
        /// threshold, or at the last child. The children keep their original order across the
        /// chunks.
        /// </summary>
        public List<XmlDocument> SplitPackage(Stream path)
        {
            List<XmlDocument> splittedPackages = new List<XmlDocument>();
            List<string> packageTags = new List<string>();
            XmlDocument inputPackage = new XmlDocument();
            string packageTagsString = "";
            using (StreamReader sr = new StreamReader(path))
            {
                // The whole stream is read into memory. Malformed XML throws XmlException to the
                // caller.
                inputPackage.LoadXml(sr.ReadToEnd());
                XmlNode pkg = inputPackage.DocumentElement;
                List<XmlNode> pkgNodes = new List<XmlNode>();
                XmlAttributeCollection packageAttributes = pkg.Attributes;
                // The opening tag is always rebuilt as <Package, even when the uploaded root is
                // Metadata, and it copies every root attribute, including namespace declarations.
                // Example: <Metadata a="1" b="2"> becomes <Package a="1" b="2"  >.
                packageTags.Add("<Package");
                for (int i = 0; i < packageAttributes.Count; i++)
                {
                    string v = packageAttributes[i].OuterXml;
                    packageTags.Add(v);
                }
                packageTags.Add(" >");
                packageTagsString = String.Join(" ", packageTags);
                // The children are copied into a list first, so the loop below knows the total
                // count for detecting the last node.
                foreach (XmlNode node in pkg.ChildNodes)
                {
                    pkgNodes.Add(node);
                }

                // i_count detects the last child. hdrFlag marks that the next node starts a new
                // chunk, whose header is written before the node.
                int i_count = 0;
                bool hdrFlag = true;
                StringBuilder csb = new StringBuilder();

                foreach (XmlNode node in pkgNodes)
                {
                    i_count++;
                    if (hdrFlag)
                    {
                        csb.Clear();
                        csb.Append(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                        csb.Append(packageTagsString);
                        hdrFlag = false;
                    }

                    csb.Append(node.OuterXml);
                    // The size test covers the header too. The node that crosses the threshold
                    // stays in the chunk it crossed. A root with no children produces an empty
                    // list, which VerifyPackages reports as "No package found."
                    if (IsPackageSizePassed(csb.ToString()) || ((i_count) == pkgNodes.Count))
                    {
                        csb.Append("</Package>");
                        XmlDocument xmlDocument = new XmlDocument();
                        // Each chunk is parsed again, so a chunk that is not well-formed throws
                        // XmlException here.
                        xmlDocument.LoadXml(csb.ToString());
                        splittedPackages.Add(xmlDocument);
                        hdrFlag = true;
                    }
                }
            }
            return splittedPackages;

        }

        /// <summary>
        /// Converts each chunk to an XDocument and checks that its root is Metadata or Package. The
        /// out list holds only the chunks that converted. The returned object has completed and
        /// applied set to false, and it receives the collected errors only when a check fails.
        /// </summary>
        private JSObject VerifyPackages(List<XmlDocument> xmlDocuments, string inputFile, out List<XDocument> packages, out bool isVerficationSuccessful)
        {
            isVerficationSuccessful = false;
            JSObject returnObject = new JSObject
            {
                { LogConstants.completed, false },
                { LogConstants.applied, false },
                { LogConstants.errors, new string[]{} },
                { LogConstants.warnings, new string[]{} }
            };

            packages = new List<XDocument>();
            if (xmlDocuments.Count > 0)
            {
                List<string> errors = new List<string>();
                XDocument xmlPackage = new XDocument();

                foreach (var xmlDocument in xmlDocuments)
                {
                    //Load the selected package content
                    try
                    {
                        using (XmlNodeReader xmlReader = new XmlNodeReader(xmlDocument))
                        {
                            // MoveToContent positions the reader on the root element before
                            // XDocument.Load reads from the node reader.
                            xmlReader.MoveToContent();
                            xmlPackage = XDocument.Load(xmlReader);
                            packages.Add(xmlPackage);
                        }
                    }
                    catch (Exception loadex)
                    {
                        errors.Add(string.Format("The selected package file ({0}) does not contain a patch content: {1}.", inputFile, loadex.Message));
                    }
                    if ((xmlPackage.Root == null) || ((xmlPackage.Root.Name != "Metadata") && (xmlPackage.Root.Name != "Package")))
                    {
                        errors.Add(string.Format("The selected package file ({0}) does not contain the required root XML tag - Metadata.", inputFile));
                    }
                }
                // Success requires that every chunk loaded and had an accepted root name. An empty
                // input list leaves it false.
                isVerficationSuccessful = errors.Count == 0;
                if (!isVerficationSuccessful)
                {
                    returnObject[LogConstants.errors] = errors;
                }
            }
            else
            {
                returnObject[LogConstants.errors] = new string[] { "No package found." };
            }
            return returnObject;
        }

        /// <summary>
        /// Scans each package's impact and reports the highest level found as the impact of the
        /// whole set. A package whose scan throws adds an error and is left out of the aggregation.
        /// If no scan succeeds, completed stays false.
        /// </summary>
        private JSObject PreviewPackages(List<XDocument> packages, bool showDetail, string inputFile,
            SessionContext sessionContext)
        {
            JSObject returnObject = new JSObject
            {
                { LogConstants.completed, false },
                { LogConstants.applied, false },
                { LogConstants.errors, new string[]{} },
                { LogConstants.warnings, new string[]{} }
            };
            if (packages.Count > 0)
            {
                var errors = new List<string>();
                var warnings = new List<string>();
                var impacts = new List<PackageImpactResult>();

                foreach (var package in packages)
                {
                    try
                    {
                        var firstPatch = package.Root;
                        var impactSummaries =
                            new MetadataManager().ScanPatchImpactLevel(firstPatch, sessionContext, showDetail,
                                inputFile);
                        impacts.Add(impactSummaries);
                    }
                    catch (Exception cex)
                    {
                        errors.Add(string.Format("The selected package file ({0}) run inro error - {1}.", inputFile, cex.Message));
                    }
                }

                if (impacts.Count > 0)
                {
                    // Example: chunks scanned as LOW, MEDIUM and LOW give MEDIUM. The errors are
                    // the MEDIUM chunk's MediumImpacts, and the warnings are the LowImpacts of all
                    // three chunks.
                    var packageImpact = PackageImpactLevel.LOW.ToString();
                    var highImpacts = impacts.FindAll(i => i.Level == PackageImpactLevel.HIGH);
                    var mediumImpacts = impacts.FindAll(i => i.Level == PackageImpactLevel.MEDIUM);
                    var lowImpacts = impacts.FindAll(i => i.Level == PackageImpactLevel.LOW);

                    // With any HIGH result, HighImpacts become errors and MediumImpacts from both
                    // the HIGH and the MEDIUM results become warnings. LOW results add nothing.
                    if ((highImpacts != null) && (highImpacts.Count > 0))
                    {
                        packageImpact = PackageImpactLevel.HIGH.ToString();
                        highImpacts.ForEach(log =>
                        {
                            errors.AddRange(log.HighImpacts);
                            warnings.AddRange(log.MediumImpacts);
                        });
                        mediumImpacts.ForEach(log =>
                        {
                            warnings.AddRange(log.MediumImpacts);
                        });
                    }
                    else if ((packageImpact != PackageImpactLevel.HIGH.ToString()) && (mediumImpacts != null) &&
                        (mediumImpacts.Count > 0))
                    {
                        packageImpact = PackageImpactLevel.MEDIUM.ToString();
                        mediumImpacts.ForEach(log =>
                        {
                            errors.AddRange(log.MediumImpacts);
                            warnings.AddRange(log.LowImpacts);
                        });
                        lowImpacts.ForEach(log =>
                        {
                            warnings.AddRange(log.LowImpacts);
                        });
                    }
                    else
                    {
                        // With neither HIGH nor MEDIUM results, every LOW result's LowImpacts are
                        // reported as errors and the impact stays LOW.
                        lowImpacts.ForEach(log =>
                        {
                            errors.AddRange(log.LowImpacts);
                        });
                    }

                    returnObject[LogConstants.errors] = errors;
                    returnObject[LogConstants.warnings] = warnings;
                    returnObject[LogConstants.completed] = true;
                    returnObject[LogConstants.impact] = packageImpact;
                }
            }
            else
            {
                returnObject[LogConstants.errors] = new string[] { "Packages not found to preview." };
            }
            return returnObject;
        }

        /// <summary>
        /// Runs one MetadataManager.ApplySplittedPackages pass over all chunks. applyPatch chooses
        /// between validating and applying. The out flag is true only when the pass leaves the
        /// response with no errors.
        /// </summary>
        private JSObject ValidateOrApplyPackages(List<XDocument> splittedPackages, string opFlag, bool applyPatch, SessionContext sessionContext, out bool pkgsValidatedOrApplied)
        {
            pkgsValidatedOrApplied = false;
            JSObject returnObject = new JSObject();
            if (splittedPackages.Count > 0)
            {
                if (opFlag == LogConstants.validate || opFlag == LogConstants.apply || opFlag == LogConstants.validateNapply)
                {
                    bool completed = false;
                    // Only the "apply" flag sets this. The apply pass of "validateNapply" passes
                    // false.
                    bool dbBackup = opFlag == LogConstants.apply;
                    // The request carries no Patch, because the chunks are passed to
                    // ApplySplittedPackages separately.
                    PatchRequest req = new PatchRequest
                    {
                        SessionCookie = "",
                        BackupDatabase = false,
                        DataFlags = new HashSet<string>(),
                        OpFlag = opFlag
                    };
                    // The response starts with empty arrays, so the Errors check below works even
                    // when the manager adds nothing.
                    PatchResponse patchResponse = new PatchResponse() { Errors = new string[] { }, Warnings = new string[] { }, Applied = false, Status = 0 };
                    try
                    {
                        completed = new MetadataManager().ApplySplittedPackages(sessionContext, req, patchResponse,
                            splittedPackages, applyPatch, dbBackup);
                        // The session is revalidated only after ApplySplittedPackages returns.
                        ManagementInstance.ValidateSession(sessionContext.SessionKey(), true, sessionContext.LoginID());
                    }
                    catch (ThreadAbortException)
                    {
                        // let it go
                    }

                    // Other exceptions from ApplySplittedPackages go to the caller. A
                    // ThreadAbortException is raised again by the runtime at the end of its empty
                    // catch, so these lines run only after a normal return.
                    returnObject[LogConstants.completed] = completed;
                    returnObject[LogConstants.applied] = applyPatch && completed;
                    returnObject[LogConstants.errors] = patchResponse.Errors;
                    returnObject[LogConstants.warnings] = patchResponse.Warnings;
                    // Success here depends only on Errors being empty, not on the completed value.
                    pkgsValidatedOrApplied = !patchResponse.Errors.Any();
                    return returnObject;
                }
            }
            // Reached for an empty chunk list or for an opFlag other than validate, apply or
            // validateNapply.
            returnObject[LogConstants.errors] = new string[] { "No package found or invalid operation flag is used" };
            return returnObject;

        }


        /// <summary>
        /// Verifies the chunks, migrates them, and then validates, applies or both according to
        /// opFlag. It returns the last result, with non-matched-condition warnings separated out.
        /// </summary>
        public JSObject ProcessPackages(List<XmlDocument> xmlDocuments, bool showDetail, string inputFile, string opFlag,
            SessionContext sessionContext)
        {
            var returnObject = new JSObject();
            var errors = new List<string>();
            bool isVerficationSuccessful = false;
            var packages = new List<XDocument>();

            //Load all the packages
            if ((!string.IsNullOrEmpty(inputFile)) && (!string.IsNullOrEmpty(opFlag)) && (sessionContext != null))
            {
                // With an empty inputFile or opFlag or a null sessionContext, verification is
                // skipped, isVerficationSuccessful stays false and an empty JSObject is returned.
                returnObject = VerifyPackages(xmlDocuments, inputFile, out packages, out isVerficationSuccessful);
                if (!isVerficationSuccessful)
                {
                    return returnObject;
                }
            }
            //Process the packages only if Verification is Succeed.
            
            if (isVerficationSuccessful && packages.Count > 0)
            {
                foreach (var package in packages)
                {
                    // ApplyRecIdMigration runs on every package before any validation or apply
                    // pass.
                    ApplyRecIdMigration(package);
                }

                // "validate" runs only the validation pass, "apply" only the apply pass, and
                // "validateNapply" both. Any other flag runs neither, and the verification object
                // is returned.
                bool validatePackages = opFlag == LogConstants.validate || opFlag == LogConstants.validateNapply;
                bool applyPatch = opFlag == LogConstants.apply || opFlag == LogConstants.validateNapply;

                try
                {
                    // The timeout is set per thread for the patch calls. The finally block resets
                    // it to 0 whatever the outcome.
                    Command.SetThreadLevelCommandTimeout(DDL.GetConfiguredThreadLevelDbDmlTimeoutSeconds());

                    bool pkgsValidated = false;
                    bool pkgsApplied = false;
                    bool catalogGroupsPatchCompleted = false;
                    if (validatePackages)
                    {
                        // catalogGroupsPatchCompleted is still false here, so this call only
                        // validates.
                        returnObject = ValidateOrApplyPackages(packages, opFlag, catalogGroupsPatchCompleted, sessionContext, out pkgsValidated);
                    }

                    if (applyPatch)
                    {
                        // "apply" always proceeds. "validateNapply" proceeds only when validation
                        // left no errors, and otherwise the validation result is returned.
                        catalogGroupsPatchCompleted = ((opFlag == LogConstants.validateNapply) && pkgsValidated) || (opFlag == LogConstants.apply);
                        if (catalogGroupsPatchCompleted)
                        {
                            // The apply pass's object replaces the validation object rather than
                            // being merged with it.
                            returnObject = ValidateOrApplyPackages(packages, opFlag, catalogGroupsPatchCompleted, sessionContext, out pkgsApplied);
                        }
                    }




                    returnObject = CheckandUpdateNonMatchConditionsWarnings(returnObject);
                }
                catch (Exception gex)
                {
                    // The logging context is built from HttpContext.Current, not from the
                    // sessionContext parameter.
                    logAccess.LogError(SubSystemID.SYSTEM, new LoggingContext(
                        (new SessionContext(global::SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current))).ApplicationID()), gex);
                    errors.Add(gex.Message);

                    returnObject = new JSObject
                    {
                        { LogConstants.completed, false },
                        { LogConstants.applied, false },
                        { LogConstants.errors, errors },
                        { LogConstants.warnings, new string[]{} }
                    };
                }
                finally
                {
                    Command.SetThreadLevelCommandTimeout(0);
                    // Runs after success or failure, so additional session data never carries over
                    // to the next request.
                    sessionContext.ClearAdditionalData(false);
                }
            }
            return returnObject;
        }
        /// <summary>
        /// Handles a package small enough to load at once. It checks the root name, runs
        /// ApplyRecIdMigration, and then calls MetadataManager.ApplyPatch for validation, apply or
        /// both. With an empty inputFile or opFlag or a null sessionContext, it returns an empty
        /// JSObject.
        /// </summary>
        public JSObject ProcessPackage(XmlDocument xmlDocument, bool showDetail, string inputFile, string opFlag,
            SessionContext sessionContext)
        {
            var returnObject = new JSObject();

            var warnings = new List<string>();
            XDocument xmlPackage;

            if ((!string.IsNullOrEmpty(inputFile)) && (!string.IsNullOrEmpty(opFlag)) && (sessionContext != null))
            {
                //Load the selected package content
                try
                {
                    using (XmlNodeReader xmlReader = new XmlNodeReader(xmlDocument))
                    {
                        xmlReader.MoveToContent();
                        xmlPackage = XDocument.Load(xmlReader);
                    }
                }
                catch (Exception loadex)
                {
                    warnings.Add(string.Format("The selected package file ({0}) does not contain a patch content: {1}.", inputFile, loadex.Message));

                    returnObject = new JSObject
                    {
                        { LogConstants.completed, false },
                        { LogConstants.applied, false },
                        { LogConstants.errors, warnings },
                        { LogConstants.warnings, new string[]{} }
                    };
                    return returnObject;
                }

                // The root is accepted only as Metadata or Package, matching the check in
                // VerifyPackages.
                if ((xmlPackage.Root == null) || ((xmlPackage.Root.Name != "Metadata") && (xmlPackage.Root.Name != "Package")))
                {
                    warnings.Add(string.Format("The selected package file ({0}) does not contain the required root XML tag - Metadata.", inputFile));

                    returnObject = new JSObject
                    {
                        { LogConstants.completed, false },
                        { LogConstants.applied, false },
                        { LogConstants.errors, warnings },
                        { LogConstants.warnings, new string[]{} }
                    };
                    return returnObject;
                }

                ApplyRecIdMigration(xmlPackage);

                try
                {
                    string loginName = sessionContext.LoginID();

                    // Unlike the split path, the request carries the root element itself as Patch.
                    PatchRequest request = new PatchRequest
                    {
                        SessionCookie = "",
                        Patch = xmlPackage.Root,
                        BackupDatabase = false,
                        DataFlags = new HashSet<string>(),
                        OpFlag = opFlag
                    };

                    // The same response object goes to both ApplyPatch calls. The apply call runs
                    // only when the first call left Errors empty.
                    PatchResponse response = new PatchResponse() { Errors = new string[] { }, Warnings = new string[] { }, Applied = false, Status = 0 };


                    bool validate = opFlag == LogConstants.validate || opFlag == LogConstants.validateNapply;
                    bool applyPatch = opFlag == LogConstants.apply || opFlag == LogConstants.validateNapply;

                    // completed starts true, so an opFlag that is none of the three known values
                    // returns completed true and applied false.
                    bool completed = true;
                    bool applied = false;

                    Command.SetThreadLevelCommandTimeout(DDL.GetConfiguredThreadLevelDbDmlTimeoutSeconds());

                    if (validate) //run only for "verify"
                    {
                        try
                        {
                            // The last two arguments are false for the validation pass.
                            completed = new MetadataManager().ApplyPatch(request,
                                sessionContext, loginName, response, false, false);
                        }
                        catch (ThreadAbortException)
                        {
                            // let it go
                        }
                        // The session is revalidated after the validation pass. It is skipped if a
                        // ThreadAbortException propagates, since the runtime raises it again after
                        // the catch.
                        ManagementInstance.ValidateSession(sessionContext.SessionKey(), true, sessionContext.LoginID());
                    }

                    if (applyPatch && (!response.Errors.Any()))//run only for "activate"
                    {
                        try
                        {
                            // The fifth argument is true for the apply pass. The last argument is
                            // true only for "apply", the same value the split path passes as
                            // dbBackup.
                            completed = new MetadataManager().ApplyPatch(request,
                                sessionContext, loginName, response, true, opFlag == LogConstants.apply);
                            // applied reflects only the apply pass's completed value.
                            applied = completed;
                        }
                        catch (ThreadAbortException)
                        {
                            // let it go
                        }
                        ManagementInstance.ValidateSession(sessionContext.SessionKey(), true, sessionContext.LoginID());
                    }

                    returnObject = new JSObject
                    {
                        { LogConstants.completed, completed },
                        { LogConstants.applied, applied },
                        { LogConstants.errors, response.Errors },
                        { LogConstants.warnings, response.Warnings }
                    };

                    returnObject = CheckandUpdateNonMatchConditionsWarnings(returnObject);
                }
                catch (Exception gex)
                {
                    logAccess.LogError(SubSystemID.SYSTEM, new LoggingContext(
                        (new SessionContext(global::SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current))).ApplicationID()), gex);
                    warnings.Add(gex.Message);

                    returnObject = new JSObject
                    {
                        { LogConstants.completed, false },
                        { LogConstants.applied, false },
                        { LogConstants.errors, warnings },
                        { LogConstants.warnings, new string[]{} }
                    };
                }
                finally
                {
                    Command.SetThreadLevelCommandTimeout(0);
                    // Runs on success and on failure, matching the cleanup in ProcessPackages.
                    sessionContext.ClearAdditionalData(false);
                }
            }
            return returnObject;
        }

        /// <summary>
        /// Copies jsObj and splits its warnings with
        /// ConditionsStringHandler.IsNonMatchedConditionWarning. Non-matched warnings are
        /// summarized under nonMatchedConditions and the rest stay under warnings. Example:
        /// warnings ["A","B"] with B non-matched give warnings ["A"] and a summary built from
        /// ["B"].
        /// </summary>
        public JSObject CheckandUpdateNonMatchConditionsWarnings(JSObject jsObj)
        {
            if (jsObj != null)
            {
                JSObject returnObject = new JSObject(jsObj);
                List<string> warnings = new List<string>();
                try
                {
                    // The cast needs a string[]. A List<string> throws InvalidCastException and a
                    // null array makes AddRange throw, and in both cases the catch returns the
                    // original object unchanged.
                    string[] formerwarnings = (string[])jsObj[LogConstants.warnings];
                    warnings.AddRange(formerwarnings);
                    List<string> nonmatchedConditionwarnings = warnings?.FindAll(
                       warn => ConditionsStringHandler.IsNonMatchedConditionWarning(warn));
                    List<string> restofwarnings = warnings?.FindAll(
                       warn => !ConditionsStringHandler.IsNonMatchedConditionWarning(warn));

                    returnObject[LogConstants.warnings] = restofwarnings?.ToArray();
                    returnObject[LogConstants.nonMatchedConditions] = ConditionsStringHandler.GetNonMatchedConditionsStringsSummary(nonmatchedConditionwarnings?.ToArray());
                    return returnObject;
                }
                catch (Exception)
                {
                    //fall back
                    return jsObj;
                }
            }
            // Null input returns null.
            return null;
        }
        /// <summary>
        /// False makes ASP.NET build a new handler for each request.
        /// </summary>
        public bool IsReusable => false;
    }


    public partial class LogConstants
    {
        /// <summary>
        /// Key names of the JSObject results returned by this handler.
        /// </summary>
        public const string applied = "applied";
        public const string completed = "completed";
        public const string errors = "errors";
        public const string impact = "impact";
        public const string warnings = "warnings";

        /// <summary>
        /// Values accepted for the opFlag request parameter. ProcessRequest defaults a missing flag
        /// to validateNapply.
        /// </summary>
        public const string preview = "preview";
        public const string apply = "apply";
        public const string validate = "validate";
        public const string validateNapply = "validateNapply";
        public const string author = "author";
        public const string description = "description";
        public const string impactDetailsByPatch = "impactDetailsByPatch";
        public const string matchedTenantId = "matchedTenantId";
        public const string packageDetails = "packageDetails";
        public const string packageName = "packageName";
        public const string patchCount = "patchCount";
        public const string patchName = "patchName";
        public const string predicate = "predicate";
        public const string nonMatchedConditions = "nonMatchedConditions";
        public const string highImpactTables = "highImpactTables";
    }
}
