/*
 * Builds a BradalinDsmHardwareProfile from a dictionary of field values by reusing the
 * FrsDsmHardwareProfile factory.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public class BradalinDsmHardwareProfile : FrsDsmHardwareProfile
    {
        public BradalinDsmHardwareProfile(string recId, string name)
            : base(recId, name)
        {
        }

        public static BradalinDsmHardwareProfile getBradalinDsmHardwareProfile(Dictionary<string, object> objectValues)
        {
            var profile = getFrsDsmHardwareProfile(objectValues);
            // Returns null when the base factory returns null. Otherwise it copies only RecId and
            // Name into the new profile.
            return profile == null ? null : new BradalinDsmHardwareProfile(profile.RecId, profile.Name);
        }
    }
}
