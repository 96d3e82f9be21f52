using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using DataLayer;
using ServiceManager.Logging;

namespace SaaS.WebUI.MetadataServices
{
    public class MetadataManager
    {
        private readonly HashSet<string> _newBusinessObjects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _impactingTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public PatchResponse ApplyPatch(PatchRequest request)
        {
            throw new NotImplementedException();
        }

        public bool ApplyPatch(PatchRequest request, ISessionContext sessionContext, string userId, PatchResponse response, bool apply = false, bool activate = false)
        {
            throw new NotImplementedException();
        }

        public bool ApplySplittedPackages(ISessionContext sessionContext, PatchRequest request, PatchResponse response, List<XDocument> packages, bool applyPatch, bool backupDatabase)
        {
            throw new NotImplementedException();
        }

        public MetadataResponse GetMetadataWithInvoke(MetadataRequest request)
        {
            throw new NotImplementedException();
        }

        public PackageImpactResult ScanPatchImpactLevel(XElement patch, ISessionContext sessionContext, bool showDetail, string fileName)
        {
            throw new NotImplementedException();
        }

        public void ClearNewBOsAndImpactingTablesNames()
        {
            _newBusinessObjects.Clear();
            _impactingTables.Clear();
        }

        public IEnumerable<string> GetHighImpactingTables(ISessionContext sessionContext)
        {
            return _impactingTables;
        }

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

        public static void InsertPackage(ISessionContext sessionContext, AdminPackage package, List<PackageAspect> aspects, DateTime timestamp)
        {
            throw new NotImplementedException();
        }
    }
}
