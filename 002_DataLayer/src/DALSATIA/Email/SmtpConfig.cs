/*
 * Serializable model of a tenant's mail settings, split into server, sender and general email
 * sections. Column attributes map fields whose database column names differ. SendTimeout converts
 * the server's timeout from seconds to milliseconds for both the SMTP and Exchange senders.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace DALSATIA.Email
{
    [Serializable]
    public class SmtpConfig
    {
        public SmtpServer Server;
        public SmtpSender Sender;
        public EmailConfig Email;

        /// <summary>
        /// Only values from 1 to 99 seconds are kept; zero, negatives and anything from 100 up give
        /// 100000 ms. Example: 30 gives 30000, while 0 or 150 gives 100000.
        /// </summary>
        public int SendTimeout()
        {
            if (Server.SendMailTimeout <= 0 || Server.SendMailTimeout >= 100)
            {
                return 10 * 10 * 1000;
            }

            return Server.SendMailTimeout * 1000;
        }

        [Serializable]
        public class SmtpServer
        {
            [Column("MTHost")]
            public string Host;
            [Column("MTPort")]
            public int Port;
            [Column("MTUseTLS")]
            public bool UseSsl;
            public SmtpLogin Login;
            public int SendMailTimeout;
            /// <summary>
            /// Compared ignoring case to pick Exchange, MSGRAPH, Gmail or plain SMTP in
            /// EmailConfigurationController.
            /// </summary>
            public string MtProtocol; 
            public string ClientID;
            public string ClientSecretKey;
            public string ClientTenantID;
            public string ClientLoginURL;
            public string ClientResourceURL;
            public string MSGraphClientID;
            public string MSGraphTenantID;
            public string MSGraphSecretKey;
            /// <summary>
            /// For Exchange, the value AuthLogin switches the sender to OAuth with the Client
            /// fields below.
            /// </summary>
            public string MTAuthentication;
            public string GmailServiceAccountAddress;
            public string GmailPrivateKey;

            public bool AttachConversationIDToOutgoingEmail;
            public string ConversationIDLocation;
            public string ConversationIDPrefix;

            [Serializable]
            public class SmtpLogin
            {
                [Column("MTUsername")]
                public string Account;
                [Column("MTPassword")]
                public string Password;
                public string Domain;
            }
        }

        [Serializable]
        public class SmtpSender
        {
            public string name;
            /// <summary>
            /// Mapped from the same MTUsername column as SmtpLogin.Account, so sender and login
            /// account share one value.
            /// </summary>
            [Column("MTUsername")]
            public string account;
            public bool UseHtml = true;
        }

        [Serializable]
        public class EmailConfig
        {
            public string EmbeddedImageType { get; set; }
            public string StagingEmailAddressOverride { get; set; }
            public bool BlockOutgoingEmail { get; set; }
        }
    }
}
