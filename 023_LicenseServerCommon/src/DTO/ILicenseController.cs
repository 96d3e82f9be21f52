/*
 * Declares license queries and actions. Apart from IsLicensed and Reset, every member takes the
 * caller's session context, and the two layout methods return string arrays.
 */
using CentralConfig.Contract;
using DataLayer;
using SaaS.WebUI.Licensing;

namespace LicenseServerCommon.DTO
{
    public interface ILicenseController
    {
        bool IsLicensed { get; }

        void Reset();

        ModuleLicenseDescriptor[] GetAllModuleLicenseDescriptors(ISessionContext sessionContext);

        LicensingStatus GetLicenseStatus(ISessionContext sessionContext);

        LicenseClientSet GetClientLicenseSet(ISessionContext sessionContext);

        string[] GetLicensedLayouts(ISessionContext sessionContext);

        string[] GetNotLicensedLayouts(ISessionContext sessionContext);

        void ReleaseLicense(ISessionContext sessionContext);

        void VerifyAndTakeLicense(string selectedRole, ISessionContext sessionContext);
    }
}
