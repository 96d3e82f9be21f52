/*
 * Builds two small link records from a dictionary of field values: a configuration item (record id
 * plus normalized business object type) and a hardware profile (record id plus name). Each static
 * factory returns null unless both of its keys are present with non-null values.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public class CI
    {
        public string BOName;
        public string RecId;

        public static CI getCI(Dictionary<string, object> objectValues)
        {
            if (!objectValues.TryGetValue("CILink_RecID", out object ciRecId) || ciRecId == null
                || !objectValues.TryGetValue("CILink_Category", out object ciCategory) || ciCategory == null)
            {
                return null;
            }

            // The category is normalized through ToProperBOType. For example, "Computer" becomes
            // "Computer#", and "CI.Computer" becomes "CI#Computer".
            return new CI(ciRecId.ToString(), Exts.ToProperBOType(ciCategory.ToString()));
        }

        public CI(string RecId, string BOName)
        {
            this.RecId = RecId;
            this.BOName = BOName;
        }
    }

    public class FrsDsmHardwareProfile
    {
        public string RecId;
        public string Name;

        public static FrsDsmHardwareProfile getFrsDsmHardwareProfile(Dictionary<string, object> objectValues)
        {
            if (!objectValues.TryGetValue(SRDSMConst.HWProfile, out object hwProfile) || hwProfile == null
                || !objectValues.TryGetValue(SRDSMConst.HWProfile_Valid, out object hwProfileValid) || hwProfileValid == null)
            {
                return null;
            }

            // The record id comes from the HWProfile_Valid value and the name from the HWProfile
            // value, in that argument order.
            return new FrsDsmHardwareProfile(hwProfileValid.ToString(), hwProfile.ToString());
        }

        public FrsDsmHardwareProfile(string RecId, string Name)
        {
            this.RecId = RecId;
            this.Name = Name;
        }
    }
}
