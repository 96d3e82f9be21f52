/*
 * Drives metadata patches and packages for a tenant. ApplyPatch checks the session, then runs the
 * patch through the patch engine as a validation against in-memory metadata, as a real apply, or
 * both; ApplySplittedPackages repeats this for each part of a split package. GetPackageMetadata
 * exports a stored package as a patch built from its change-log items and aspects, ReadPostActions
 * reads such aspects back, and InsertPackage stores a package together with its aspects.
 * ScanPatchImpactLevel grades each change in a patch and keeps two sets, new business objects and
 * high-impact tables, which persist across scans until ClearNewBOsAndImpactingTablesNames is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DataLayer;
using MetaDataDefinition;
using SaaS.StandardizedMetadata;
using SaaS.WebUI.Extensions;
using ServiceManager.Logging;

namespace SaaS.WebUI.MetadataServices
{
    public class MetadataManager
    {
        /// <summary>
        /// Holds the business objects inserted by the patches scanned so far; a field insert or a
        /// change on one of them is not graded as touching an existing table.
        /// </summary>
        private readonly HashSet<string> _newBusinessObjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds the tables that received a High grade in any scan since the last clear.
        /// </summary>
        private readonly HashSet<string> _impactingTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// This data flag is skipped when GetPackageMetadata picks the package id from the flags.
        /// </summary>
        private const string ChangeLogPackageFlag = "GetChangeLogPackage";

        /// <summary>
        /// Validates the patch of the request (OpFlag validate), applies it (apply), or both in turn (validateNapply, the
        /// default), for the session of the request's cookie.
        /// </summary>
        public PatchResponse ApplyPatch(PatchRequest request)
        {
            var response = new PatchResponse { Status = HttpAuthStatus.OK };
            SessionInfo sessionInfo;
            ISessionContext sessionContext;
            // On an invalid session, the status from ValidateSession is returned along with a
            // single error, and no patch work runs.
            response.Status = request.SessionCookie.ValidateSession(out sessionInfo, out sessionContext);
            if (response.Status != HttpAuthStatus.OK)
            {
                response.Errors = new[] { "The session is not valid: " + response.Status };
                return response;
            }

            // An empty OpFlag means validateNapply. Any value other than validate, apply or
            // validateNapply runs neither pass and returns the response with status OK.
            var opFlag = string.IsNullOrEmpty(request.OpFlag) ? "validateNapply" : request.OpFlag;
            if (opFlag == "validate" || opFlag == "validateNapply")
            {
                ApplyPatch(request, sessionContext, sessionContext.LoginID(), response);
            }

            // Errors from the validation pass keep the apply pass from running; warnings do not.
            if ((opFlag == "apply" || opFlag == "validateNapply") && !response.Errors.Any())
            {
                // Only a plain apply passes activate as true, so only then can a database backup
                // be requested from the engine; validateNapply applies without one.
                ApplyPatch(request, sessionContext, sessionContext.LoginID(), response, true, opFlag == "apply");
            }

            return response;
        }

        /// <summary>
        /// Runs the patch of the request through the metadata patch engine on the tenant's metadata providers: in
        /// validation (the default) against the metadata in memory only, with <paramref name="apply"/> for real; a
        /// backup of the database is taken first when <paramref name="activate"/> and the request ask for one.
        /// The errors and warnings are added to the response; true when it completed without errors.
        /// </summary>
        public bool ApplyPatch(PatchRequest request, ISessionContext sessionContext, string userId, PatchResponse response, bool apply = false, bool activate = false)
        {
            if (request.Patch == null)
            {
                response.Errors = response.Errors.Concat(new[] { "There is no patch to apply." }).ToArray();
                return false;
            }

            // Working on an XElement copy leaves request.Patch unchanged when Target is added.
            var patch = new XElement(request.Patch);
            // A Target already in the patch is kept. Otherwise it is filled from the session's
            // tenant, the user (userId when given), the role and the build version, with a missing
            // role or version written as an empty string.
            if (patch.Element("Target") == null)
            {
                patch.Add(new XElement("Target",
                    new XAttribute("TenantID", sessionContext.ApplicationID()),
                    new XAttribute("Username", userId ?? sessionContext.LoginID()),
                    new XAttribute("RoleName", sessionContext.CurrentRole() ?? string.Empty),
                    new XAttribute("SystemVersion", (sessionContext as ISessionContextEx)?.BuildVersion() ?? string.Empty)));
            }

            var sessionContextEx = sessionContext as ISessionContextEx;
            // Marks the session as being inside an apply or a validation for the length of the
            // patch; the finally block removes the mark.
            sessionContextEx?.SetAdditionalData(ChangeLogger.PatchContext, apply ? ChangeLogger.PatchContextApply : ChangeLogger.PatchContextValidate, true);
            if (!apply)
            {
                // validation changes the tenant's schema in memory only, starting from the schema as it is now
                using (var connection = new Connection(sessionContext))
                using (var command = connection.CreateCommand())
                {
                    // The current SQL schema is kept in the session's additional data for the
                    // validation run and removed again in the finally block.
                    sessionContextEx?.SetAdditionalData(ChangeLogger.PatchSqlSchemaObjectState, global::MSSQLServer.SchemaUtility.GetSchema(command.Connection), true);
                }
            }

            PatchResult result;
            try
            {
                // Null DataFlags becomes an empty set. The backup flag reaches the engine only
                // when both activate and the request ask for it. If the engine throws, the finally
                // block still runs, and the exception reaches the caller without any change to the
                // response.
                result = MetadataPatch.ApplyPatch(patch, MetadataProviderFactory.GetMetadataProvider(sessionContext, request.DataFlags ?? new HashSet<string>()),
                    sessionContext, activate && request.BackupDatabase);
            }
            finally
            {
                if (!apply)
                {
                    // the validation's metadata in memory goes with it (the patch has ended its validation context): the next
                    // run starts from the tenant's metadata as it is now
                    (Meta.Writable as DataLayer.Revisions.R1.MetaDataRepository)?.VirtualCachingStrategy.Clear(sessionContext.ApplicationID(), HEAT.Cache.HeatCacheItemType.None, HEAT.Cache.CacheUpdateKind.Deleted);
                }

                // Both keys are removed even after a failure, so a later request on the same
                // session does not find a leftover patch context or schema.
                sessionContextEx?.AdditionalData()?.Remove(ChangeLogger.PatchContext);
                sessionContextEx?.AdditionalData()?.Remove(ChangeLogger.PatchSqlSchemaObjectState);
            }

            // Errors and warnings are appended, so across the validation and apply passes the
            // response collects both.
            response.Errors = response.Errors.Concat(result.Errors).ToArray();
            response.Warnings = response.Warnings.Concat(result.Warnings).ToArray();
            // Applied stays false for a validation run and for an apply that produced errors.
            response.Applied = apply && !result.Errors.Any();

            // Warnings alone do not make the result false, but an engine run that did not complete
            // does.
            return result.Completed && !result.Errors.Any();
        }

        /// <summary>
        /// The parts of a split package, validated or applied one after the other in their order; stops at the first
        /// part with errors.
        /// </summary>
        public bool ApplySplittedPackages(ISessionContext sessionContext, PatchRequest request, PatchResponse response, List<XDocument> packages, bool applyPatch, bool backupDatabase)
        {
            var first = true;
            foreach (var package in packages)
            {
                request.Patch = package.Root;
                // Only the first part may request a backup. With backupDatabase true and three
                // parts, request.BackupDatabase is true, false, false.
                request.BackupDatabase = backupDatabase && first;
                first = false;
                // backupDatabase is also passed as activate, so it decides whether each part runs
                // with activation. Errors and warnings accumulate in the response across parts,
                // and request.Patch is left holding the last part tried.
                if (!ApplyPatch(request, sessionContext, sessionContext.LoginID(), response, applyPatch, backupDatabase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The export of the package named in the request's data flags, for the session of the request's cookie.
        /// </summary>
        public MetadataResponse GetMetadataWithInvoke(MetadataRequest request)
        {
            var response = new MetadataResponse();
            SessionInfo sessionInfo;
            ISessionContext sessionContext;
            response.Status = request.SessionCookie.ValidateSession(out sessionInfo, out sessionContext);
            if (response.Status != HttpAuthStatus.OK)
            {
                response.ErrorMessage = "The session is not valid: " + response.Status;
                return response;
            }

            try
            {
                // Any exception during the export becomes status Error with the exception's
                // message, and is not rethrown.
                response.Metadata = GetPackageMetadata(sessionContext, request.DataFlags, request.ToCompact);
            }
            catch (Exception ex)
            {
                response.Status = HttpAuthStatus.Error;
                response.ErrorMessage = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// A package (Bradalin_ops_package; a master package by its sub-packages in order) exported as a patch: the
        /// changes of its transaction sets from the change log (compacted when asked), the tenant as source and its
        /// aspects as post-actions.
        /// </summary>
        public static XElement GetPackageMetadata(ISessionContext sessionContext, HashSet<string> dataFlags, bool toCompact)
        {
            // The package id is the first data flag that is not GetChangeLogPackage, DataOnly or
            // MasterDataOnly.
            var packageId = (dataFlags ?? new HashSet<string>()).FirstOrDefault(f => f != ChangeLogPackageFlag
                && f != MetadataProviderFactory.DataOnly && f != MetadataProviderFactory.MasterDataOnly);
            if (string.IsNullOrEmpty(packageId))
            {
                // Without a package id the export throws, which GetMetadataWithInvoke reports as
                // an error status.
                throw new Exception("No package is specified");
            }

            using (var connection = new Connection(sessionContext))
            {
                var package = ChangeLogger.GetPackage(connection, packageId);
                if (package == null)
                {
                    throw new Exception(string.Format("Package {0} does not exist", packageId));
                }

                // A master package is exported through its sub-packages in the order ChangeLogger
                // returns them; any other package is exported on its own.
                var packages = package.Type == AdminPackage.TypeMaster ? ChangeLogger.GetSubPackagesInOrder(connection, packageId) : new List<AdminPackage> { package };
                var updates = new XElement("Updates");
                foreach (var part in packages)
                {
                    // Each part's change items are read separately, and only their child elements
                    // go into the single Updates element in part order, so a master package yields
                    // one flat list.
                    updates.Add(ChangeLogger.GetPackageChangeItems(connection, part.RecId, toCompact).Elements());
                }

                // One timestamp serves both the root and the Notes. It is written in
                // yyyy-MM-ddTHH:mm:ss form with invariant culture and no offset, and the TimeZone
                // attribute marks it as UTC.
                var now = DateTime.UtcNow;
                var result = new XElement("Metadata",
                    new XAttribute("Name", package.Name ?? packageId),
                    new XAttribute("Exported", "true"),
                    new XAttribute("TimeStamp", now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
                    new XAttribute("TimeZone", "UTC"));
                // PackageType is written only for full packages; other types leave the attribute
                // out.
                if (package.Type == AdminPackage.TypeFull)
                {
                    result.SetAttributeValue("PackageType", AdminPackage.TypeFull);
                }

                if (!string.IsNullOrEmpty(package.Predicate))
                {
                    result.SetAttributeValue("Predicate", package.Predicate);
                }

                // Source records the exporting tenant, machine, user, role and build version; it
                // mirrors the Target that ApplyPatch adds to a patch that lacks one.
                result.Add(new XElement("Source",
                    new XAttribute("TenantID", sessionContext.ApplicationID()),
                    new XAttribute("Host", Environment.MachineName),
                    new XAttribute("Username", sessionContext.LoginID() ?? string.Empty),
                    new XAttribute("RoleName", sessionContext.CurrentRole() ?? string.Empty),
                    new XAttribute("SystemVersion", (sessionContext as ISessionContextEx)?.BuildVersion() ?? string.Empty)));
                if (!string.IsNullOrEmpty(package.Description))
                {
                    result.Add(new XElement("Notes", new XAttribute("TimeStamp", now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)), new XAttribute("TimeZone", "UTC"), package.Description));
                }

                result.Add(new XElement("Differences", updates));

                var postActions = new XElement("PostActions");
                using (var query = new Query { Connection = connection })
                {
                    query.AddTable("Bradalin_ops_package_aspect");
                    query.AddFields("VendorId", "AspectId", "IsUninstalled");
                    // Aspects are read only for the named package, so a master package exports its
                    // own aspect rows and not those of its sub-packages.
                    query.AddWhere(r => r.tf["PackageId"] == packageId);
                    foreach (Record r in query)
                    {
                        var aspect = new XElement("Aspect", new XAttribute("VendorId", r.tf["VendorId"].FetchString() ?? string.Empty), new XAttribute("Id", r.tf["AspectId"].FetchString() ?? string.Empty));
                        // A null IsUninstalled counts as false, so the aspect is exported as an
                        // install.
                        if (r.tf["IsUninstalled"].FetchBool().GetValueOrDefault())
                        {
                            aspect.SetAttributeValue("Uninstall", "true");
                        }

                        postActions.Add(aspect);
                    }
                }

                // PostActions is added only when at least one aspect row was found.
                if (postActions.HasElements)
                {
                    result.Add(postActions);
                }

                return result;
            }
        }

        /// <summary>
        /// How far a patch reaches into the tenant: deleting business objects or fields, or changing existing business
        /// objects (whose tables change) is high, changing other existing definitions medium, adding definitions low.
        /// </summary>
        public PackageImpactResult ScanPatchImpactLevel(XElement patch, ISessionContext sessionContext, bool showDetail, string fileName)
        {
            var result = new PackageImpactResult();
            // A package export nests its groups under Differences/Updates. Without that path, the
            // root's children other than Source and Target are treated as the groups.
            var groups = patch.Element("Differences")?.Element("Updates")?.Elements() ?? patch.Elements().Where(e => e.Name.LocalName != "Source" && e.Name.LocalName != "Target");
            foreach (var group in groups)
            {
                // The group's sequence appears only in the detail text.
                var seq = group.Sequence();
                foreach (var operation in group.Elements())
                {
                    foreach (var item in operation.Elements())
                    {
                        var type = item.Name.LocalName;
                        // Only business-object and business-object-field items can be graded High.
                        var isBusinessObject = type == MetadataType.BusinessObject.Name() || type == MetadataType.BusinessObjectField.Name();
                        // For a business object the table is its own Id; for any other item it is
                        // the ObjectType, or else the business object read from the item.
                        var tableRef = type == MetadataType.BusinessObject.Name() ? item.Id() : item.ObjectType() ?? item.ReadBusinessObject();
                        // Trailing 's' characters are trimmed from the operation name. An item
                        // element Foo with Id 7 under Deletes, with showDetail and seq 3, gives
                        // "Delete Foo 7 (seq 3)"; without an Id, the item's Index is used.
                        var text = string.Format("{0} {1} {2}{3}", operation.Name.LocalName.TrimEnd('s'), type, item.Id() ?? item.Index(),
                            showDetail && !string.IsNullOrEmpty(seq) ? " (seq " + seq + ")" : string.Empty);
                        PackageImpactLevel level;
                        switch (operation.Name.LocalName)
                        {
                            case "Deletes":
                                // Deleting a business object or field is High; deleting anything
                                // else is Medium.
                                level = isBusinessObject ? PackageImpactLevel.High : PackageImpactLevel.Medium;
                                break;
                            case "Inserts":
                                level = PackageImpactLevel.Low;
                                // Inserts are Low, and an inserted business object is recorded as
                                // new. A field inserted on a table not recorded as new becomes
                                // Medium. The record has to come first, either earlier in this
                                // patch or in an earlier scan, so a field listed before its own
                                // business object insert is graded Medium.
                                if (type == MetadataType.BusinessObject.Name() && !string.IsNullOrEmpty(tableRef))
                                {
                                    _newBusinessObjects.Add(tableRef);
                                }
                                else if (type == MetadataType.BusinessObjectField.Name() && !string.IsNullOrEmpty(tableRef) && !_newBusinessObjects.Contains(tableRef))
                                {
                                    level = PackageImpactLevel.Medium;
                                }

                                break;
                            default:
                                // Any other operation on a business object or field is High unless
                                // its table is new. A null tableRef becomes the empty string,
                                // which is never in the set because inserts record only non-empty
                                // names, so such items are High.
                                level = isBusinessObject && !_newBusinessObjects.Contains(tableRef ?? string.Empty) ? PackageImpactLevel.High : PackageImpactLevel.Medium;
                                break;
                        }

                        // A High grade with a known table adds that table to the impacting tables.
                        if (level == PackageImpactLevel.High && !string.IsNullOrEmpty(tableRef))
                        {
                            _impactingTables.Add(tableRef);
                        }

                        (level == PackageImpactLevel.High ? result.HighImpacts : level == PackageImpactLevel.Medium ? result.MediumImpacts : result.LowImpacts).Add(text);
                        // result.Level keeps the greatest level seen so far, by the enum's
                        // ordering.
                        if (level > result.Level)
                        {
                            result.Level = level;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Clearing between independent packages keeps the new business objects and impacting
        /// tables of one package from affecting the grades of the next.
        /// </summary>
        public void ClearNewBOsAndImpactingTablesNames()
        {
            _newBusinessObjects.Clear();
            _impactingTables.Clear();
        }

        /// <summary>
        /// The set itself is returned, not a copy, so later scans or a clear change what the caller
        /// enumerates.
        /// </summary>
        public IEnumerable<string> GetHighImpactingTables(ISessionContext sessionContext)
        {
            return _impactingTables;
        }

        /// <summary>
        /// Item1 holds the aspects to install and Item2 those to uninstall; a null element gives
        /// two empty lists.
        /// </summary>
        public static Tuple<List<Aspect>, List<Aspect>> ReadPostActions(XElement postActions)
        {
            var installed = new List<Aspect>();
            var uninstalled = new List<Aspect>();
            if (postActions == null)
            {
                return Tuple.Create(installed, uninstalled);
            }

            foreach (var element in postActions.Elements())
            {
                var aspect = new Aspect
                {
                    VendorId = (string)element.Attribute("VendorId") ?? (string)element.Attribute("Vendor"),
                    Id = (string)element.Attribute("Id")
                };
                // An aspect counts as uninstalled when its Uninstall attribute is "true" in any
                // casing, as GetPackageMetadata writes it, or when the element itself is named
                // Uninstall. For example, an Aspect element with Id "a" and Uninstall "TRUE" goes
                // to the uninstalled list.
                if (string.Equals((string)element.Attribute("Uninstall"), "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(element.Name.LocalName, "Uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    uninstalled.Add(aspect);
                }
                else
                {
                    installed.Add(aspect);
                }
            }

            return Tuple.Create(installed, uninstalled);
        }

        /// <summary>
        /// Adds a package (Bradalin_ops_package) with its aspects (Bradalin_ops_package_aspect) in one transaction.
        /// </summary>
        public static void InsertPackage(ISessionContext sessionContext, AdminPackage package, List<PackageAspect> aspects, DateTime timestamp)
        {
            using (var connection = new Connection(sessionContext))
            {
                // The package row and its aspect rows are inserted on one connection under this
                // transaction.
                var transaction = connection.StartTransaction();
                try
                {
                    using (var insert = new Insert("Bradalin_ops_package") { Connection = connection })
                    {
                        insert.SetValue(AdminPackage.ColRecId, package.RecId);
                        insert.SetValue(AdminPackage.ColName, package.Name);
                        insert.SetValue(AdminPackage.ColDescription, package.Description);
                        insert.SetValue(AdminPackage.ColIsOpen, package.IsOpen);
                        insert.SetValue(AdminPackage.ColType, package.Type);
                        insert.SetValue(AdminPackage.ColTypeValid, package.TypeValid);
                        insert.SetValue(AdminPackage.ColAttachmentId, package.AttachmentId);
                        insert.SetValue(AdminPackage.ColParentLinkRecId, package.ParentLinkRecId);
                        insert.SetValue(AdminPackage.ColParentLinkCategory, package.ParentLinkCategory);
                        insert.SetValue(AdminPackage.ColPredicate, package.Predicate);
                        // The creating and last-modifying user are both the session's login, and
                        // both times are the given timestamp.
                        insert.SetValue("CreatedBy", sessionContext.LoginID());
                        insert.SetValue("CreatedDateTime", timestamp);
                        insert.SetValue("LastModBy", sessionContext.LoginID());
                        insert.SetValue("LastModDateTime", timestamp);
                        insert.Execute();
                    }

                    // With null aspects, only the package row is inserted. Aspect rows get the
                    // creation columns but no modification columns, and an aspect whose Aspect is
                    // null writes null vendor and aspect ids.
                    foreach (var aspect in aspects ?? new List<PackageAspect>())
                    {
                        using (var insert = new Insert("Bradalin_ops_package_aspect") { Connection = connection })
                        {
                            insert.SetValue("RecId", aspect.RecId);
                            insert.SetValue("PackageId", aspect.PackageId);
                            insert.SetValue("IsUninstalled", aspect.IsUninstalled);
                            insert.SetValue("VendorId", aspect.Aspect?.VendorId);
                            insert.SetValue("AspectId", aspect.Aspect?.Id);
                            insert.SetValue("CreatedBy", sessionContext.LoginID());
                            insert.SetValue("CreatedDateTime", timestamp);
                            insert.Execute();
                        }
                    }

                    // The commit happens only after the package row and every aspect row have been
                    // inserted.
                    transaction.Commit();
                }
                catch
                {
                    // Any failure rolls back all rows inserted so far and rethrows the original
                    // exception.
                    transaction.Rollback();
                    throw;
                }
            }
        }
    }
}
