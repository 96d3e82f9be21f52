/*
 * Reads a tenant's outgoing mail settings from the TenantEmailConfiguration table and turns them
 * into a sender object. GetSmtpConfiguration builds one SmtpConfig from the first row.
 * GetBasicEmailProtocolType maps that config's MtProtocol string to a protocol kind.
 * CreateBasicEmailProtocol then constructs the IEmailProtocol implementation for that kind.
 */
using DataLayer;
using DataLayer.EncryptedConfiguration;
using DataLayer.Extensions;
using System.Linq;

namespace DALSATIA.Email
{
    public static class EmailConfigurationController
    {
        public const int DEFAULT_SMTP_PORT = 25;

        public static SmtpConfig GetSmtpConfiguration(IConnection connection)
        {
            using (var query = new DecryptQuery { Connection = connection })
            {
                // Every column of the table is requested, so each nested model can map whatever
                // fields it needs from the same row.
                var columns = DataLayer.CachedTableQuery.GetColumnNames(query.Connection, "TenantEmailConfiguration");

                query.AddTable("TenantEmailConfiguration");
                query.AddFields(columns);

                // All sections of SmtpConfig are mapped from the same row, and the server section
                // also gets a nested login from it. The server section starts with SendMailTimeout
                // 100, which SendTimeout treats as its 100-second default. FirstOrDefault returns
                // null when the table has no row.
                var config = query.Select(r => new SmtpConfig
                {
                    Email = r.MapToModelWithDefaults<SmtpConfig.EmailConfig>(),
                    Sender = r.MapToModelWithDefaults(new SmtpConfig.SmtpSender()),
                    Server = r.MapToModelWithDefaults(new SmtpConfig.SmtpServer { Login = r.MapToModelWithDefaults<SmtpConfig.SmtpServer.SmtpLogin>(), SendMailTimeout = 100 })
                }).FirstOrDefault();

                return config;
            }
        }

        /// <summary>
        /// Comparison ignores case. Any value other than the Exchange, MSGRAPH or Gmail names,
        /// including null, falls back to Smtp. Server must not be null, because MtProtocol is read
        /// from it without a check.
        /// </summary>
        public static EmailProtocolType GetBasicEmailProtocolType(SmtpConfig smtpConfig)
        {
            if (string.Equals(smtpConfig.Server.MtProtocol, ExchangeWebServicesEmailProtocol.ExchangeConst, System.StringComparison.OrdinalIgnoreCase))
                return EmailProtocolType.ExchangeWebServices;
            else if (string.Equals(smtpConfig.Server.MtProtocol, "MSGRAPH", System.StringComparison.OrdinalIgnoreCase))
                return EmailProtocolType.MicrosoftGraph;
            else if (string.Equals(smtpConfig.Server.MtProtocol, EmailProtocolType.Gmail.ToString(), System.StringComparison.OrdinalIgnoreCase))
                return EmailProtocolType.Gmail;
            return EmailProtocolType.Smtp;
        }

        public static IEmailProtocol CreateBasicEmailProtocol(SmtpConfig smtpConfig)
        {
            // The default branch is reached only if GetBasicEmailProtocolType returns a kind that
            // has no case here.
            var basicProtocolType = GetBasicEmailProtocolType(smtpConfig);
            switch (basicProtocolType)
            {
                case EmailProtocolType.Smtp:
                    return new SmtpEmailProtocol(smtpConfig);
                case EmailProtocolType.ExchangeWebServices:
                    return new ExchangeWebServicesEmailProtocol(smtpConfig);
                case EmailProtocolType.MicrosoftGraph:
                    return new DataLayer.Email.MSGraphEmailProtocol(smtpConfig);
                case EmailProtocolType.Gmail:
                    return new DataLayer.Email.GmailEmailProtocol(smtpConfig, null);
                default:
                    throw new System.NotSupportedException("Protocol '{0}' is not implemented for password restore");
            }
        }
    }

}
