/*
 * Implements the email provider contract on Microsoft Graph. The constructor builds a Graph client
 * and resolves the given user name to a user id once, then stores both; every later mailbox lookup
 * and send targets that id. All Graph calls are async, but they run on the thread pool and are
 * waited on. Each public member is therefore synchronous, and its failures arrive as an
 * AggregateException from Wait.
 */
using DataLayer.Email;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace SaaS.WebUI.Services.Controllers.EmailProviderControllers
{
    public class MSGraphController : IEmailProviderController
    {
        private readonly string _userId;
        private readonly GraphServiceClient _client;

        public MSGraphController(string userName, string clientId, string tenantId, string clientSecret, string loginURL, string resourceURL)
        {
            _client = MSGraphEmailProtocol.GetGraphClient(clientId, tenantId, clientSecret, loginURL, resourceURL);
            var userId = string.Empty;

            // If the user cannot be resolved, the exception escapes the constructor and no
            // instance is created.
            Task.Run(async () =>
            {
                userId = await GetUserRecIdAsync(_client, userName).ConfigureAwait(false);
            }).Wait();

            _userId = userId;
        }

        private async Task<string> GetUserRecIdAsync(GraphServiceClient graphClient, string userName)
        {
            var user = await graphClient.Users[userName].Request().GetAsync();
            return user.Id;
        }

        private async Task<string> GetMailboxIdAsync(GraphServiceClient graphClient, string userId, string mailboxName)
        {
            var mailboxId = "";

            var mailfolders = await graphClient.Users[userId].MailFolders.Request().GetAsync();

            // Walks the folder pages until a display name matches, ignoring case, or until a page
            // is empty or there is no next page; for example "Inbox" matches a request for "INBOX"
            // on whichever page it appears.
            while (mailfolders.CurrentPage.Count != 0)
            {
                foreach (var mailfolder in mailfolders.CurrentPage)
                {
                    if (mailfolder.DisplayName.ToLower() == mailboxName.ToLower())
                    {
                        mailboxId = mailfolder.Id;
                        return mailboxId;
                    }
                }
                if (mailfolders.NextPageRequest == null)
                    break;
                mailfolders = await mailfolders.NextPageRequest.GetAsync();
            }

            // An empty string means no folder matched.
            return mailboxId;
        }

        private async Task<bool> SendEmailAsync(GraphServiceClient graphClient, string userId, Message message)
        {
            // The true argument asks Graph to save a copy in the user's Sent Items.
            await graphClient.Users[userId]
              .SendMail(message, true)
              .Request()
              .PostAsync();

            // Returns true whenever PostAsync completes without throwing; a failed post throws
            // instead of returning false.
            return true;
        }

        public string GetMailboxId(string mailboxName)
        {
            string inboxId = string.Empty;

            Task.Run(async () =>
            {
                inboxId = await GetMailboxIdAsync(_client, _userId, mailboxName).ConfigureAwait(false);
            }).Wait();

            return inboxId;
        }

        public void Send(string from, string to, string subject, string body, out bool sent)
        {
            try
            {
                // The message is plain text with a single recipient, and it is posted through the
                // user id resolved in the constructor.
                var message = new Message
                {
                    Subject = subject,
                    Body = new ItemBody
                    {
                        ContentType = BodyType.Text,
                        Content = body
                    },
                    ToRecipients = new List<Recipient>()
                  {
                    new Recipient
                    {
                      EmailAddress = new EmailAddress
                      {
                        Address = to
                      }
                    }
                  },

                };

                var emailSent = false;

                Task.Run(async () =>
                {
                    emailSent = await SendEmailAsync(_client, _userId, message).ConfigureAwait(false);
                }).Wait();

                sent = emailSent;

            }
            catch
            {
                sent = false;
                throw;
            }
        }
    }
}
