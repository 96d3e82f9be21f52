/*
 * Wraps a Gmail web-service wrapper as an email provider controller. The public constructor packs
 * the service account address, private key and mailbox account into an SmtpConfig for the base
 * class, which owns the Gmail client used here. GetMailboxId blocks on a label lookup for the
 * authenticated user. Send builds a MailMessage, hands it to the base Send and reports the result
 * through an out flag.
 */
using Google.Apis.Gmail.v1.Data;
using HEAT.Email;
using DALSATIA.Email;
using System;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace SaaS.WebUI.Services.Controllers.EmailProviderControllers
{
    public class GServicesController : DataLayer.Email.GmailWebServiceWrapper, IEmailProviderController
    {
        /// <summary>
        /// The Gmail API accepts "me" as the user id for the account the client is authenticated
        /// as.
        /// </summary>
        private const string AuthenticatedUser = @"me";

        public GServicesController(string serviceAccountAddress, string privateKey, string emailAccount) : this(new SmtpConfig
        {
            Server = new SmtpConfig.SmtpServer
            {
                GmailServiceAccountAddress = serviceAccountAddress,
                GmailPrivateKey = privateKey,
                Login = new SmtpConfig.SmtpServer.SmtpLogin
                {
                    Account = emailAccount
                }
            }
        })
        { }

        private GServicesController(SmtpConfig emailConfig) : base(emailConfig) { }

        public string GetMailboxId(string mailboxName)
        {
            string inboxId = string.Empty;

            // Blocks the caller until the lookup finishes; a failure surfaces from Wait as an
            // AggregateException.
            Task.Run(async () =>
            {
                inboxId = await GetMailboxIdAsync(mailboxName).ConfigureAwait(false);
            }).Wait();

            return inboxId;
        }

        private async Task<string> GetMailboxIdAsync(string targetMailboxIdentifier)
        {
            var labels = (await _gmailService.Value.Users.Labels.List(AuthenticatedUser).ExecuteAsync()).Labels;

            // The match ignores case, so "inbox" finds a label named INBOX; with no match the
            // result is an empty string rather than null.
            return labels.FirstOrDefault(label => label.Name.Equals(targetMailboxIdentifier, StringComparison.OrdinalIgnoreCase))?.Id ?? string.Empty;
        }

        public void Send(string from, string to, string subject, string body, out bool sent)
        {

            try
            {
                MailMessage message = new MailMessage(from, to, subject, body);
                base.Send(message);
            }
            catch
            {
                sent = false;
                throw;
            }

            // Reached only when base.Send returns normally; on failure the flag is set to false
            // and the exception is rethrown.
            sent = true;
        }
    }
}
