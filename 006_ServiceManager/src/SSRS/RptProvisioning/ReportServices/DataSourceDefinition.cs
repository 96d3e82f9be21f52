
/*
 * Full connection description of a data source, as CreateConnection fills it: the extension,
 * connect string, credential mode and stored user name and password. ImpersonateUser and Enabled
 * carry Specified flags that mark whether those values were supplied.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class DataSourceDefinition : DataSourceDefinitionOrReference
    {
        public string Extension { get; set; }

        public string ConnectString { get; set; }

        public bool UseOriginalConnectString { get; set; }

        public bool OriginalConnectStringExpressionBased { get; set; }

        /// <summary>
        /// CreateConnection pairs Integrated with null credentials, and Store with the given user
        /// name and password.
        /// </summary>
        public CredentialRetrievalEnum CredentialRetrieval { get; set; }

        public bool WindowsCredentials { get; set; }

        public bool ImpersonateUser { get; set; }

        public bool ImpersonateUserSpecified { get; set; }

        public string Prompt { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool Enabled { get; set; }

        public bool EnabledSpecified { get; set; }
    }
}
