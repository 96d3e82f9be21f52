/*
 * An overall impact level plus message lists for each level. The constructor starts at None with
 * three empty lists, so callers can append without null checks.
 */
using System.Collections.Generic;

namespace SaaS.WebUI.MetadataServices
{
    public class PackageImpactResult
    {
        public PackageImpactResult()
        {
            Level = PackageImpactLevel.None;
            HighImpacts = new List<string>();
            MediumImpacts = new List<string>();
            LowImpacts = new List<string>();
        }

        public PackageImpactLevel Level { get; set; }

        public List<string> HighImpacts { get; set; }

        public List<string> MediumImpacts { get; set; }

        public List<string> LowImpacts { get; set; }
    }
}
