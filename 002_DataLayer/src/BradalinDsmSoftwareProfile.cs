/*
 * Loads a provisioning software profile's DSM software from the database and turns it into linked
 * data objects. The constructor runs four queries that fill four lists: OS sets, simple software
 * packages, software sets, and the packages contained in those sets. The static helpers give
 * callers either one software item with its installation parameters or the whole profile's simple
 * packages and OS sets with theirs. createAndLinkSoftwareDataPackagesWithParamsToTaskAndDetails
 * then writes software data objects and their parameter copies into a caller-supplied
 * ObjectTransaction, linked to a parent business object, a provisioning task, or both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Extensions;

namespace DataLayer
{
    /// <summary>
    /// A profile is fully loaded once construction returns, so callers read the four public lists
    /// directly and never call a separate load step.
    /// </summary>
    public class BradalinDsmSoftwareProfile
    {
        /// <summary>
        /// Rows from BRADALIN_def_dsm_software# whose type field equals "SoftwarePackage" and that
        /// are related to this profile; each is tagged with BOName
        /// "BRADALIN_def_dsm_software#SoftwarePackage".
        /// </summary>
        public List<BradalinDefDSMSoftware> softwarePackages = new List<BradalinDefDSMSoftware>();
        /// <summary>
        /// OS set rows related to this profile, with no filter on the type field.
        /// </summary>
        public List<BradalinDefDSMSoftware> osSetPackages = new List<BradalinDefDSMSoftware>();
        /// <summary>
        /// Software sets related directly to this profile; their contents are kept separately in
        /// swSetContainedPackages.
        /// </summary>
        public List<BradalinDefDSMSoftware> swSetPackages = new List<BradalinDefDSMSoftware>();
        /// <summary>
        /// Packages reached through a software set of this profile (package to set to profile), not
        /// through a direct profile relation.
        /// </summary>
        public List<BradalinDefDSMSoftware> swSetContainedPackages = new List<BradalinDefDSMSoftware>(); 
        
        /// <summary>
        /// Key of the profile record; every query in Load filters on the profile's primary key
        /// equal to this value.
        /// </summary>
        public string RecId;
        public string BOName;

        /// <summary>
        /// Returns null when the "SWProfileLink_RecID" key is absent or holds null; otherwise the
        /// key's value is converted with ToString and a profile is built and loaded at once, which
        /// queries the database.
        /// </summary>
        public static BradalinDsmSoftwareProfile getBradalinDsmSoftwareProfile(ISessionContext sessionContext,
            Dictionary<string, object> objectValues)
        {
            object value;
            if (!objectValues.TryGetValue("SWProfileLink_RecID", out value) || value == null)
            {
                return null;
            }

            return new BradalinDsmSoftwareProfile(value.ToString(), "BRADALIN_ProvisioningProfileSW#", sessionContext);
        }

        /// <summary>
        /// Throws when no software matches softwareObjectId. On success it attaches the related
        /// installation parameters and records, per session, which software was the latest result.
        /// </summary>
        public static BradalinDefDSMSoftwareAndParameters getDsmSoftwareAndParameters(string softwareObjectId,
            ISessionContext sessionContext)
        {
            var dsmSoftware = BradalinDefDSMSoftware.GetSoftware(softwareObjectId, "", sessionContext);
            if (dsmSoftware == null) throw new Exception("No DSM Software found.");
            var softwareParameters = InstallationParameter.GetRelatedInstallationParameters(sessionContext, dsmSoftware.RecId);

            var dsmSoftwareAndParameters = new BradalinDefDSMSoftwareAndParameters(dsmSoftware);
            dsmSoftwareAndParameters.Parameters = softwareParameters;

            //Handling change result
            lock (BradalinDefDSMSoftware.onChangeLock)
            {
            // Keyed by session id, so concurrent sessions don't overwrite each other; a repeated
            // call in one session replaces the earlier RecId.
            BradalinDefDSMSoftware.onChangeResultId[sessionContext.SessionId()] = dsmSoftwareAndParameters.RecId;

            // Clearing this session's onChangeDSMDataId entry happens in the same locked block as
            // the result update, so other threads never see both entries changed only halfway.
            if(BradalinDefDSMSoftware.onChangeDSMDataId.ContainsKey(sessionContext.SessionId()))
            {
                BradalinDefDSMSoftware.onChangeDSMDataId.Remove(sessionContext.SessionId());
            }
            }
            return dsmSoftwareAndParameters;
        }

        /// <summary>
        /// Covers only simple packages and OS sets; software sets and their contained packages are
        /// left out. Simple packages come first in the result, then OS sets, each keeping its query
        /// order.
        /// </summary>
        public static List<BradalinDefDSMSoftwareAndParameters> getAllDsmSoftwareAndParametersFromProfile(string profileObjectId,
            ISessionContext sessionContext)
        {
            var fswProfile = new BradalinDsmSoftwareProfile(profileObjectId, "BRADALIN_ProvisioningProfileSW#", sessionContext);

            var simpleSoftwares = fswProfile.softwarePackages
                .ConvertAll(soft => new BradalinDefDSMSoftwareAndParameters(soft));
            var osSets = fswProfile.osSetPackages
                .ConvertAll(soft => new BradalinDefDSMSoftwareAndParameters(soft));
            var allSoftwares = new List<BradalinDefDSMSoftwareAndParameters>();
            allSoftwares.AddRange(simpleSoftwares);
            allSoftwares.AddRange(osSets);

            // Parameters are fetched one item at a time, so a profile with 10 items issues 10
            // parameter lookups after the four loading queries.
            foreach (var software in allSoftwares)
            {
                var softwareParameters =
                    InstallationParameter.GetRelatedInstallationParameters(sessionContext, software.RecId);
                software.Parameters = softwareParameters;
            }

            return allSoftwares;
        }
        
        /// <summary>
        /// Database access happens in the constructor, so creating an instance costs four queries
        /// and may throw if a query fails.
        /// </summary>
        public BradalinDsmSoftwareProfile(string RecId, string BOName, ISessionContext sessionContext)
        {
            this.RecId = RecId;
            this.BOName = BOName;
            Load(sessionContext);
        }

        /// <summary>
        /// Each step only appends to its list and none clears it first, so calling Load again on
        /// the same instance would add every row a second time.
        /// </summary>
        protected void Load(ISessionContext sessionContext)
        {
            addOSSetPackages(sessionContext);
            addSimpleListPackages(sessionContext);
            addSWSets(sessionContext);
            addSWSetContainedPackages(sessionContext);
        }

        /// <summary>
        /// Each of these four getters builds a new list on every call, one LinkEntry per item in
        /// the matching package list and in the same order; an empty package list gives an empty
        /// result.
        /// </summary>
        public List<LinkEntry> getSWSetContainedPackagesLinks()
        {
            List<LinkEntry> sWSetContainedPackagesLinks = new List<LinkEntry>();
            foreach (var item in swSetContainedPackages)
            {
                sWSetContainedPackagesLinks.Add(item.getLinkEntry());
            }
            return sWSetContainedPackagesLinks;
        }

        public List<LinkEntry> getSoftwarePackagesLinks()
        {
            List<LinkEntry> softwarePackagesLinks = new List<LinkEntry>();
            foreach (var item in softwarePackages)
            {
                softwarePackagesLinks.Add(item.getLinkEntry());
            }
            return softwarePackagesLinks;
        }

        public List<LinkEntry> getOSSetPackagesLinks()
        {
            List<LinkEntry> oSSetPackagesLinks = new List<LinkEntry>();
            foreach (var item in osSetPackages)
            {
                oSSetPackagesLinks.Add(item.getLinkEntry());
            }
            return oSSetPackagesLinks;
        }

        public List<LinkEntry> getSWSetPackagesLinks()
        {
            List<LinkEntry> sWSetPackagesLinks = new List<LinkEntry>();
            foreach (var item in swSetPackages)
            {
                sWSetPackagesLinks.Add(item.getLinkEntry());
            }
            return sWSetPackagesLinks;
        }
        
        /// <summary>
        /// For each package whose RecId is absent from both softwarePackages and osSetPackages,
        /// creates a software data object linked to linksToExisting and then copies that package's
        /// installation parameters under it. Matching is by RecId through List.Contains, a linear
        /// scan for each package.
        /// </summary>
        private void doLinkSoftwareDataPackagesWithParams(ISessionContext sessionContext, ObjectTransaction t, List<LinkEntry> linksToExisting, List<BradalinDefDSMSoftware> packages)
        {
            List<String> softwarePackagesIds = new List<String>();
            foreach (BradalinDefDSMSoftware software in softwarePackages)
            {
                softwarePackagesIds.Add(software.RecId);
            }
            foreach (BradalinDefDSMSoftware software in osSetPackages)
            {
                softwarePackagesIds.Add(software.RecId);
            }

            // The same list instance is passed to every CreateSoftwareDataObject call, so all data
            // objects created in one call share one set of links.
            var swDataObjectLinks = linksToExisting;

            foreach (BradalinDefDSMSoftware dSoft in packages)
            {
                if (!softwarePackagesIds.Contains(dSoft.RecId))
                {
                    // The returned RecId becomes the parent key of the parameter objects created
                    // below, so the parameters always follow their data object within the
                    // transaction.
                    var swDataRecId =
                        BradalinDefDSMSoftware.CreateSoftwareDataObject(sessionContext, t, dSoft,
                            swDataObjectLinks);
                
                    var parameters = InstallationParameter.GetRelatedInstallationParameters(sessionContext, dSoft.RecId);
                    foreach (var param in parameters)
                    {
                        // Parameters are attached to the data object type
                        // "BRADALIN_data_dsm_software#" rather than to the definition record they
                        // were read from.
                        InstallationParameter.CreateInstallationParameterObject(sessionContext, t, param,
                            "BRADALIN_data_dsm_software#", swDataRecId);
                    }
                }
            }
        }

        /// <summary>
        /// All writes go into the caller's transaction t; committing or rolling it back is left to
        /// the caller.
        /// </summary>
        public void createAndLinkSoftwareDataPackagesWithParamsToTaskAndDetails(ISessionContext sessionContext, ObjectTransaction t, string taskId, string parentBOType, string parentBOId)
        {

            // Index 0 links to the parent business object and index 1 to the
            // Task.ComputerProvisioning task; the GetRange calls below depend on this order.
            var linksToExistingForSimplePackagesAndOSSets = new List<LinkEntry>{ BradalinDefDSMSoftware.getLinkToExistingObject(parentBOType, parentBOId), BradalinDefDSMSoftware.getLinkToExistingObject(Exts.ToProperBOType("Task.ComputerProvisioning"), taskId)};

            // Simple packages come first and OS sets after, matching the order used in
            // getAllDsmSoftwareAndParametersFromProfile.
            var simplePackagesAndOSSets = new List<BradalinDefDSMSoftware>();
            simplePackagesAndOSSets.AddRange(softwarePackages);
            simplePackagesAndOSSets.AddRange(osSetPackages);
            
            doLinkSoftwareDataPackagesWithParams(sessionContext, t, linksToExistingForSimplePackagesAndOSSets, simplePackagesAndOSSets);

            var sWSetContainedPackagess = new List<BradalinDefDSMSoftware>();
            sWSetContainedPackagess.AddRange(swSetContainedPackages);


            // GetRange(0, 1) passes only the parent link, so data objects for packages inside
            // software sets are linked to the parent but not to the task.
            doLinkSoftwareDataPackagesWithParams(sessionContext, t, linksToExistingForSimplePackagesAndOSSets.GetRange(0, 1), sWSetContainedPackagess);
             
            var sWSetPackagess = new List<BradalinDefDSMSoftware>();
            sWSetPackagess.AddRange(swSetPackages);
            

            // GetRange(1, 1) passes only the task link, so software set data objects are linked to
            // the task but not to the parent.
            doLinkSoftwareDataPackagesWithParams(sessionContext, t, linksToExistingForSimplePackagesAndOSSets.GetRange(1, 1), sWSetPackagess);

            // Runs only after all three creation passes have added their objects to t, with only
            // the task link passed.
            BradalinDefDSMSoftware.UpdateSoftwareDataObject(sessionContext, t, linksToExistingForSimplePackagesAndOSSets.GetRange(1,1));
        }

        private void addOSSetPackages(ISessionContext context)
        {
            // Archived records are left out of every loading query.
            var q = new ObjectQuery(context, includeArchived: false, passwordFieldBehavior: PasswordFieldBehavior.UI);

            var sw = q.AddTable("BRADALIN_def_dsm_software#OSSet");

            var pp = q.AddRelatedTable(null, "BRADALIN_ProvisioningProfileSW#", sw);
            var ppId = pp.Table.PrimaryKeyFieldRef;

            // Limits rows to those related to the profile whose primary key equals RecId.
            q.AddWhere(r => r.of[pp.TableKey, ppId] == RecId, false);

            q.AddFields(sw.TableKey, sw.Table.PrimaryKeyFieldRef, "Revision",
                "DSMId", "Name", "BRADALIN_def_dsm_softwareType", "Description");

            // The connection is disposed once enumeration ends, so every row is copied into a new
            // object inside this block.
            using (q.Connection = new Connection(context))
            {
                foreach (Record r in q)
                {
                    var swPackage = new BradalinDefDSMSoftware
                    {
                        RecId = r.of[sw.TableKey, sw.Table.PrimaryKeyFieldRef].FetchString(),
                        BOName = "BRADALIN_def_dsm_software#OSSet",
                        DSMSoftwareType = r.of[sw.TableKey, "BRADALIN_def_dsm_softwareType"].FetchString(),
                        DSMId = r.of[sw.TableKey, "DSMId"].FetchString(),
                        Name = r.of[sw.TableKey, "Name"].FetchString(),
                        Description = r.of[sw.TableKey, "Description"].FetchString(),
                        IsApprovalRequired = false
                    };

                    // IsApprovalRequired is always set to false for loaded items, whatever the
                    // stored record holds.
                    osSetPackages.Add(swPackage);
                }
            }
        }

        private void addSimpleListPackages(ISessionContext context)
        {
            var q = new ObjectQuery(context, includeArchived: false, passwordFieldBehavior: PasswordFieldBehavior.UI);

            var sw = q.AddTable("BRADALIN_def_dsm_software#");

            var pp = q.AddRelatedTable(null, "BRADALIN_ProvisioningProfileSW#", sw);
            var ppId = pp.Table.PrimaryKeyFieldRef;

            q.AddWhere(r => r.of[pp.TableKey, ppId] == RecId, false);

            q.AddFields(sw.TableKey, sw.Table.PrimaryKeyFieldRef, "Revision",
                "DSMId", "Name", "BRADALIN_def_dsm_softwareType", "Description");

            // This type filter means software records of other types related to the profile don't
            // appear in softwarePackages.
            q.AddWhere(r => r.of[sw.TableKey, "BRADALIN_def_dsm_softwareType"] == "SoftwarePackage", false);
            
            using (q.Connection = new Connection(context))
            {
                foreach (Record r in q)
                {
                    var swPackage = new BradalinDefDSMSoftware
                    {
                        RecId = r.of[sw.TableKey, sw.Table.PrimaryKeyFieldRef].FetchString(),
                        BOName = "BRADALIN_def_dsm_software#SoftwarePackage",
                        DSMSoftwareType = r.of[sw.TableKey, "BRADALIN_def_dsm_softwareType"].FetchString(),
                        DSMId = r.of[sw.TableKey, "DSMId"].FetchString(),
                        Name = r.of[sw.TableKey, "Name"].FetchString(),
                        Description = r.of[sw.TableKey, "Description"].FetchString(),
                        IsApprovalRequired = false
                    };

                    softwarePackages.Add(swPackage);
                }
            }
        }

        private void addSWSets(ISessionContext context)
        {
            var q = new ObjectQuery(context, includeArchived: false, passwordFieldBehavior: PasswordFieldBehavior.UI);

            // The SoftwareSet table is related straight to the profile, unlike the two-step join
            // in addSWSetContainedPackages.
            var swSet = q.AddTable("BRADALIN_def_dsm_software#SoftwareSet");
            var pp = q.AddRelatedTable(null, "BRADALIN_ProvisioningProfileSW#", swSet);
            var ppId = pp.Table.PrimaryKeyFieldRef;

            q.AddWhere(r => r.of[pp.TableKey, ppId] == RecId, false);

            q.AddFields(swSet.TableKey, "Revision", 
                "DSMId", "Name", "BRADALIN_def_dsm_softwareType", "Description");

            using (q.Connection = new Connection(context))
            {
                foreach (Record r in q)
                {
                    var swPackage = new BradalinDefDSMSoftware
                    {
                        RecId = r.of[swSet.TableKey, swSet.Table.PrimaryKeyFieldRef].FetchString(),
                        BOName = "BRADALIN_def_dsm_software#SoftwareSet",
                        DSMSoftwareType = r.of[swSet.TableKey, "BRADALIN_def_dsm_softwareType"].FetchString(),
                        DSMId = r.of[swSet.TableKey, "DSMId"].FetchString(),
                        Name = r.of[swSet.TableKey, "Name"].FetchString(),
                        Description = r.of[swSet.TableKey, "Description"].FetchString(),
                        IsApprovalRequired = false
                    };

                    swSetPackages.Add(swPackage);
                }
            }
        }

        private void addSWSetContainedPackages(ISessionContext context)
        {
            var q = new ObjectQuery(context, includeArchived: false, passwordFieldBehavior: PasswordFieldBehavior.UI);

            // Joins package to software set to profile, so a package reachable through two sets of
            // the same profile can be returned once per set.
            var sw = q.AddTable("BRADALIN_def_dsm_software#SoftwarePackage");

            var swSet = q.AddRelatedTable(null, "BRADALIN_def_dsm_software#SoftwareSet", sw);
            
            var pp = q.AddRelatedTable(null, "BRADALIN_ProvisioningProfileSW#", swSet);
            var ppId = pp.Table.PrimaryKeyFieldRef;

            q.AddWhere(r => r.of[pp.TableKey, ppId] == RecId, false);

            q.AddFields(sw.TableKey, "Revision", 
                "DSMId", "Name", "BRADALIN_def_dsm_softwareType", "Description");

            using (q.Connection = new Connection(context))
            {
                foreach (Record r in q)
                {
                    var swPackage = new BradalinDefDSMSoftware
                    {
                        RecId = r.of[sw.TableKey, sw.Table.PrimaryKeyFieldRef].FetchString(),
                        BOName = "BRADALIN_def_dsm_software#SoftwarePackage",
                        DSMSoftwareType = r.of[sw.TableKey, "BRADALIN_def_dsm_softwareType"].FetchString(),
                        DSMId = r.of[sw.TableKey, "DSMId"].FetchString(),
                        Name = r.of[sw.TableKey, "Name"].FetchString(),
                        Description = r.of[sw.TableKey, "Description"].FetchString(),
                        IsApprovalRequired = false
                    };

                    // These items get BOName "BRADALIN_def_dsm_software#SoftwarePackage", the same
                    // as the simple packages, so BOName alone does not show which list an item
                    // came from.
                    swSetContainedPackages.Add(swPackage);
                }
            }
        }
        
    }
}
