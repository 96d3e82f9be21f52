/*
 * Parses an uploaded metadata package, or a single patch, from a stream and reports as JSObject
 * dictionaries what applying each patch would impact. GetPackageImpactDetails drives the flow.
 * GetMetadataPackage loads the XML and picks out the patch nodes, GetPatchXml turns each into an
 * XElement, and one MetadataManager scans it. GetSubPackageSummary then builds that patch's
 * summary. The same MetadataManager is cleared before the scans and queried for high-impact tables
 * after them, so all of these calls must go through one instance in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.Services;
using DataLayer;
using SaaS.WebUI.Extensions;

namespace SaaS.WebUI.AdminUI.handlers
{
    public class PackageImpactSummaryHandler
    {
        #region Constructors and Destructors

        /// <summary>
        /// PackageNode stays null when the stream holds a single Metadata patch instead of a
        /// Package.
        /// </summary>
        class MetadataPackage
        {
            public XmlNode PackageNode { get; set; }
            public List<XmlNode> MetadataNodes { get; set; }
        }
        #endregion

        #region PrivateMethod

        /// <summary>
        /// Fallback conversion: prepends an XML declaration to the node's outer XML, loads it into
        /// a new XmlDocument and reads that through an XmlNodeReader into an XDocument; null input
        /// gives null.
        /// </summary>
        private static XDocument NodeToXDocument(XmlNode node)
        {
            XDocument xdoc = null;
            if (node != null)
            {
                StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                sb.Append(node.OuterXml);
                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(sb.ToString());
             
                using (var nodeReader = new XmlNodeReader(xmlDoc))
                {
                    nodeReader.MoveToContent();
                    xdoc = XDocument.Load(nodeReader);
                }
            }
            return xdoc;
        }

        /// <summary>
        /// Returns null for a null stream, unparsable XML, or a root that is neither Package nor
        /// Metadata; disposing the StreamReader also closes the stream.
        /// </summary>
        private static MetadataPackage GetMetadataPackage(Stream stream)
        {
            MetadataPackage pkg = null;
            if (stream != null)
            {
                using (var reader = new StreamReader(stream))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // With no resolver, external resources the document references, such as a DTD,
                    // are not fetched while loading.
                    xmlDoc.XmlResolver = null;
                    try
                    {
                        xmlDoc.LoadXml(reader.ReadToEnd());
                        var rootElement = xmlDoc.DocumentElement;
                        if (IsPackageNode(rootElement))
                        {
                            // Only direct Metadata children of the Package root become patches,
                            // kept in document order.
                            pkg = new MetadataPackage
                            {
                                PackageNode = rootElement,
                                MetadataNodes = rootElement.SelectNodes("Metadata")?.OfType<XmlNode>().ToList()
                            };
                        }
                        else if (IsSubPackageNode(rootElement))  // for single patch
                        {
                            pkg = new MetadataPackage
                            {
                                MetadataNodes = new List<XmlNode> { rootElement }
                            };
                        }
                    }
                    catch (Exception)
                    {
                        // Have to skip failure with impacting checking if it is not an acceptable package.
                    }
                }
            }

            return pkg;
        }

        /// <summary>
        /// Tries XElement.Parse on the outer XML and falls back to NodeToXDocument when that
        /// throws; a null node gives null.
        /// </summary>
        private static XElement GetPatchXml(XmlNode node)
        {
            XElement patchElement = null;
            if (node != null)
            {
                try
                {
                    patchElement = XElement.Parse(node.OuterXml);
                }
                catch (Exception)
                {
                    patchElement = NodeToXDocument(node)?.Root;
                }
            }
            return patchElement;
        }
        #endregion

        #region PublicMethod
        /// <summary>
        /// Exact, case-sensitive match on the element name; a null node gives false.
        /// </summary>
        public static bool IsPackageNode(XmlNode xmlNode)
        {
            var rc = false;
            if (xmlNode != null && !string.IsNullOrEmpty(xmlNode.Name))
            {
                rc = xmlNode.Name.Equals("Package");
            }

            return rc;
        }

        public static bool IsSubPackageNode(XmlNode xmlNode)
        {
            var rc = false;
            if (xmlNode != null && !string.IsNullOrEmpty(xmlNode.Name))
            {
                rc = xmlNode.Name.Equals("Metadata");
            }

            return rc;
        }

        /// <summary>
        /// Reads Username from the first Source child; a non-Metadata node gives an empty string,
        /// while a missing Source or attribute gives null.
        /// </summary>
        public static string GetAuthorName(System.Xml.XmlNode xmlNode)
        {
            string authorName = string.Empty;
            if (IsSubPackageNode(xmlNode))
            {
                authorName = xmlNode.SelectSingleNode("Source")?.Attributes["Username"]?.Value;
            }

            return authorName;
        }

        /// <summary>
        /// Get a package summary dictionary base on the package Xml.
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <returns></returns>
        public static JSObject GetPackageSummary(XmlNode xmlNode)
        {
            // Null unless the node is a Package with at least one attribute; absent attributes
            // become null values.
            JSObject summary = null;
            if (IsPackageNode(xmlNode) && xmlNode.Attributes != null && xmlNode.Attributes.Count > 0)
            {
                var attributes = xmlNode.Attributes;
                summary = new JSObject
                {
                    { "packageName", attributes["Name"]?.Value },
                    { "description", attributes["Description"]?.Value },
                    { "predicate", attributes["Predicate"]?.Value },
                    { "matchedTenantId", attributes["MatchedTenantId"]?.Value },
                };
            }

            return summary;
        }

        /// <summary>
        /// Get a sub-package summary dictionary base on the sub-package Xml.
        /// </summary>
        /// <param name="xmlNode"></param>
        /// <returns></returns>
        public static JSObject GetSubPackageSummary(XmlNode xmlNode)
        {
            JSObject summary = null;
            // Same rule for Metadata nodes, with the author from GetAuthorName added.
            if (IsSubPackageNode(xmlNode) && xmlNode.Attributes != null && xmlNode.Attributes.Count > 0)
            {
                var authorName = GetAuthorName(xmlNode);
                var attributes = xmlNode.Attributes;
                summary = new JSObject
                {
                    { "patchName", attributes["Name"]?.Value },
                    { "description", attributes["Description"]?.Value },
                    { "predicate", attributes["Predicate"]?.Value },
                    { "matchedTenantId", attributes["MatchedTenantId"]?.Value },
                    { "author", authorName },
                };
            }

            return summary;
        }

        /// <summary>
        /// Shifts errors and warnings by level. High puts high impacts in errors and medium in
        /// warnings, and Medium puts medium in errors and low in warnings. Any other level puts low
        /// impacts in errors and sets no warnings key. Nothing is added when the summary or the
        /// impact is null.
        /// </summary>
        private static JSObject GetSubPackageSummary(XmlNode xmlNode, PackageImpactResult impact)
        {
            var summary = GetSubPackageSummary(xmlNode);
            if (summary != null && impact != null)
            {
                summary["completed"] = true;
                summary["applied"] = false;
                summary["impact"] = impact.Level.ToString();

                if (impact.Level == PackageImpactLevel.High)
                {
                    summary["errors"] = impact.HighImpacts;
                    summary["warnings"] = impact.MediumImpacts;
                }
                else if (impact.Level == PackageImpactLevel.Medium)
                {
                    summary["errors"] = impact.MediumImpacts;
                    summary["warnings"] = impact.LowImpacts;
                }
                else
                {
                    summary["errors"] = impact.LowImpacts;
                }
            }

            return summary;
        }

        /// <summary>
        /// Scans each patch of a package for its impact level and builds an impact summary.
        /// </summary>
        /// <param name="packageStream">Input package Stream</param>
        /// <param name="sessionContext">Session context of the current tenant</param>
        /// <param name="showDetail">indicate it's from package tool network mode, so need to return the deatil impacts</param>
        /// <param name="filename">Name of the package file</param>
        /// <returns></returns>
        public static JSObject GetPackageImpactDetails(Stream packageStream, ISessionContextEx sessionContext, Boolean showDetail, String filename)
        {
            // Every path returns a JSObject; a stream yielding no patch nodes gets the failure
            // object at the end, naming filename.
            JSObject retJso = null;
            var pkg = GetMetadataPackage(packageStream);
          
            if (pkg != null && pkg.MetadataNodes != null && pkg.MetadataNodes.Count > 0)
            {
                var failCount = 0;
                var count = pkg.MetadataNodes.Count;

                // Iterate each patch xML with calling LEG to find the impact levels.
                var patchApplied = false;
                var warningOnly = false;

                // save level value
                PackageImpactLevel lv = PackageImpactLevel.None;
                // Stays None unless some patch scans Medium or High.
                var impactLevel = lv.ToString();
                var patchesImpacts = new List<JSObject>();

                // Generate package level summery
                var packageSummary = GetPackageSummary(pkg.PackageNode);

                if (packageSummary != null)
                {
                    // patchCount is set only for a Package, since a single patch has no package
                    // summary.
                    packageSummary["patchCount"] = count;
                }

                // This one proxy is used for the clear, every scan and the final high-impact table
                // query.
                var proxy = new MetadataManager();

                //Before scaning impacts for sub-package, remove any prior new BO and impacting tables if there is any.
                proxy.ClearNewBOsAndImpactingTablesNames();

                // Generate patch level summaries
                foreach (var patchNode in pkg.MetadataNodes)
                {
                    JSObject patchJSO;
                    try
                    {
                        var patchElement = GetPatchXml(patchNode);

                        var packageImpactLevel = proxy.ScanPatchImpactLevel(patchElement, sessionContext, showDetail, filename);
                        // A patch node with no attributes gives a null summary, which is still
                        // added to the list.
                        patchJSO = GetSubPackageSummary(patchNode, packageImpactLevel);

                        // level will maintain the highest level.
                        if (!patchApplied)
                        {
                            // patchApplied records that some patch scanned High; once set, neither
                            // flag changes again. warningOnly turns true on a Medium scan and
                            // false when High is hit. Levels Medium, High, Low end with true and
                            // false, and the Low scan is skipped, so the package is High; Low then
                            // Medium gives Medium.
                            patchApplied = (packageImpactLevel.Level == PackageImpactLevel.High);
                            warningOnly = patchApplied ? !patchApplied : (warningOnly || packageImpactLevel.Level == PackageImpactLevel.Medium);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A patch whose conversion or scan throws gets a not-completed entry with
                        // the message as its only error, is counted in failCount and leaves both
                        // flags unchanged.
                        var msg = string.Format("Finding impact of patch run into an error - {0}.", ex.Message);
                        patchJSO = new JSObject
                        {
                            { "completed", false },
                            { "applied", false },
                            { "errors", new[] { msg } },
                            { "warnings", new string[]{} }
                        };
                        failCount++;
                    }

                    patchesImpacts.Add(patchJSO);
                }

                // When impact levelof any of patches is 'High', entry patch is set as Failed.
                if (patchApplied)
                {
                    lv = PackageImpactLevel.High;
                    impactLevel = lv.ToString();
                }
                else if (!patchApplied & warningOnly)
                {
                    lv = PackageImpactLevel.Medium;
                    impactLevel = lv.ToString();
                }

                // completed is true when at least one patch scanned without throwing: 3 patches
                // with 2 failures give true, with 3 failures false. applied is always false and
                // the top-level errors and warnings stay empty.
                retJso = new JSObject
                {
                    { "completed", count > failCount },
                    { "applied", false },
                    { "errors", new string[]{} },
                    { "warnings", new string[]{} },
                    { "impact", impactLevel },
                    { "packageDetails", packageSummary },
                    { "impactDetailsByPatch", patchesImpacts },
                    { "highImpactTables", proxy.GetHighImpactingTables(sessionContext) }
                };
            }

            if (retJso == null)
            {
                // Reached when the stream gave no package or no patch nodes.
                var msg = string.Format("Finding a impact of the package ({0}) failed.", filename);
                retJso = new JSObject
                {
                    { "completed", false },
                    { "applied", false },
                    { "warnings", new string[] {} },
                    { "errors", new[] { msg } }
                };
            }

            return retJso;
        }
        #endregion
    }  
}
