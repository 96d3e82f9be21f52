using System;
using System.Security.Cryptography.X509Certificates;
using DataLayer;
using SaaS.Shared;
using ServiceManager.DirectoryService.LdapConnectionService;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// The LDAP directory configurations of the tenant and their synchronization into business objects.
    /// </summary>
    public static class LdapService
    {
        public class BusinessObjectToLdapDirectoryMapping
        {
            public string BusinessObjectRef { get; set; }

            public string BusinessObjectIdField { get; set; }

            public string DirectoryIdField { get; set; }
        }

        public static void InsertWizardData(IConnection connection, string recId, string name, string configurationType, string jsonData, bool isEnabled)
        {
            throw new NotImplementedException();
        }

        public static void UpdateWizardData(IConnection connection, string recId, string name, string configurationType, string jsonData, bool isEnabled)
        {
            throw new NotImplementedException();
        }

        public static dynamic GetLdapConfigurationByRecId(string recId, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static void UpdateLdapConfigurationData(string content, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static void SyncSettings(string requestJson, ISessionContext sessionContext, out SaasDictionary<string, object> data, out LdapCredentials credentials,
            out string node, out string filters, out string excludedObjects, out BusinessObjectToLdapDirectoryMapping mappingInfo, out string excludedFilters)
        {
            throw new NotImplementedException();
        }

        public static void SyncProfileData(string refId, string settingName, LdapCredentials credentials, string node, string filters, string excludedObjects,
            BusinessObjectToLdapDirectoryMapping mappingInfo, string excludedFilters, ISessionContext sessionContext, LadpSyncResults results, string requestId, string trustedAgentId)
        {
            throw new NotImplementedException();
        }

        public static void PerformSynchronizationByName(string configurationName, ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        /// <summary>Keeps the signing certificate of a provider (the first argument is the provider's RecId) with the provider.</summary>
        public static void InsertCertificateAttachment(string providerName, string certificateName, X509Certificate certificate, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var update = new Update("Frs_AuthenticationProvider") { Connection = connection })
            {
                update.SetValue("Certificate", certificate.GetRawCertData());
                update.AddWhere(r => r.tf["RecId"] == providerName);
                update.Execute();
            }
        }
    }
}
