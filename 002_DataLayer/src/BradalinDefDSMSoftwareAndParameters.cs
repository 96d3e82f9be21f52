/*
 * Adds an installation parameter list to a software definition; the constructor copies all seven
 * definition fields and leaves Parameters null until assigned.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public class BradalinDefDSMSoftwareAndParameters : BradalinDefDSMSoftware
    {
        public List<InstallationParameter> Parameters;

        public BradalinDefDSMSoftwareAndParameters(BradalinDefDSMSoftware soft)
        {
            Name = soft.Name;
            DSMSoftwareType = soft.DSMSoftwareType;
            DSMId = soft.DSMId;
            Description = soft.Description;
            IsApprovalRequired = soft.IsApprovalRequired;

            RecId = soft.RecId;
            BOName = soft.BOName;
        }        
    }
}
