/*
 * Sends System.Net mail through Microsoft Graph using application credentials. Each Send builds a
 * new client from the SMTP server settings, resolves the sending account to its Graph user id,
 * copies the message into a Graph message and posts it with sendMail, blocking until each call
 * completes. The nested ClientCredentialProvider authenticates each request with a bearer token
 * for the resource URL, obtained with the tenant's client id and secret. Every send therefore
 * makes two Graph requests: the user lookup and the send.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Graph = Microsoft.Graph;
using SysMail = System.Net.Mail;
using System.Net.Mail;
using HEAT.Email;
using DALSATIA.Email;
using System.Collections.Generic;

namespace DataLayer.Email
{
    public class MSGraphEmailProtocol : IEmailProtocol
    {
        public const string DEFAULT_LOGIN_URI = "https://login.microsoftonline.com/";
        public const string DEFAULT_GRAPH_URI = "https://graph.microsoft.com/";

        public const string MSGraphProtocol = "MSGRAPH";
        public const string MSGraphAuthentication = "AuthLogin";

        private readonly SmtpConfig _smtpConfig;

        /// <summary>
        /// Constructs a protocol.
        /// </summary>
        /// <param name="smtpConfig">An SMTP configuration definition.</param>
        public MSGraphEmailProtocol(SmtpConfig smtpConfig)
        {
            this._smtpConfig = smtpConfig;
        }

        public void Send(MailMessage message, ISessionContext context)
        {
            // No client or token is kept between sends; every setting is read from the
            // configuration on each call.
            var graphClient = GetGraphClient(
                _smtpConfig.Server.MSGraphClientID,
                _smtpConfig.Server.MSGraphTenantID,
                _smtpConfig.Server.MSGraphSecretKey,
                _smtpConfig.Server.ClientLoginURL,
                _smtpConfig.Server.ClientResourceURL);

            // sendMail is addressed by the user's id, so the login account name is looked up
            // first; an unknown account fails here, before anything is sent.
            var userId = GetUserId(graphClient, _smtpConfig.Server.Login.Account);
            var msgraphMessage = new Graph.Message();

            ConvertNetMailToMSGraphMail(message, msgraphMessage);
            SendEmail(graphClient, userId, msgraphMessage);
        }

        public static Microsoft.Graph.GraphServiceClient GetGraphClient(string clientId, string tenantId, string clientSecret, string loginUrl, string resourceUrl)
        {
            var baseAuthProvider = new ClientCredentialProvider(clientId, tenantId, clientSecret, loginUrl, resourceUrl);
            var resourceUri = new Uri(resourceUrl);
            return GetGraphClient(resourceUri.Scheme + "://" + resourceUri.Authority + "/v1.0", baseAuthProvider);
        }

        public static Microsoft.Graph.GraphServiceClient GetGraphClient(string baseUrl, IAuthenticationProvider provider)
        {
            var graphClient = new Graph.GraphServiceClient(baseUrl, provider);
            return graphClient;
        }
        #region Private Static Methods
        private static string GetUserId(GraphServiceClient graphClient, string userName)
        {
            string userId = "";
            // The lambda assigns the captured local. Wait blocks until it is set, and lookup
            // errors arrive wrapped in an AggregateException.
            Task.Run(async () => userId = await GetUserRecIdAsync(graphClient, userName)).Wait();
            return userId;
        }

        private static void SendEmail(GraphServiceClient graphClient, string userId, Message message)
        {
            Task.Run(async () => await SendEmailAsync(graphClient, userId, message)).Wait();    
        }

        /// <summary>
        /// Only the sender, recipients, subject, body and attachments are copied; reply-to,
        /// priority, headers and alternate views are not. Addresses keep only their address part,
        /// so display names are dropped.
        /// </summary>
        private static void ConvertNetMailToMSGraphMail(SysMail.MailMessage origMsg, Message msgraphMessage)
        {
            msgraphMessage.From = CreateMSGraphRecipient(origMsg.From.Address);
            msgraphMessage.ToRecipients = CreateMultipleMSGraphRecipient(origMsg.To);
            msgraphMessage.CcRecipients = CreateMultipleMSGraphRecipient(origMsg.CC);
            msgraphMessage.BccRecipients = CreateMultipleMSGraphRecipient(origMsg.Bcc);
            msgraphMessage.Subject = origMsg.Subject;
            // IsBodyHtml picks the Graph body type, so HTML content is not sent as plain text.
            msgraphMessage.Body = new ItemBody()
            {
                Content = origMsg.Body,
                ContentType = origMsg.IsBodyHtml ? BodyType.Html : BodyType.Text
            };
            msgraphMessage.Attachments = CreateMSGraphAttachments(origMsg.Attachments);
        }

        private static byte[] GetBytesFromStream(Stream sourceStream)
        {
            using (var memoryStream = new MemoryStream())
            {
                // Copies from the stream's current position to its end, so a stream that has
                // already been read yields fewer bytes.
                sourceStream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
        #endregion
        #region Private Helper Methods
        private static Graph.Recipient CreateMSGraphRecipient(string fromAddress)
        {
            return new Graph.Recipient()
            {
                EmailAddress = new EmailAddress()
                {
                    Address = fromAddress
                }
            };
        }

        private static List<Graph.Recipient> CreateMultipleMSGraphRecipient(MailAddressCollection origAddresses)
        {
            var msGraphRecipientList = new List<Graph.Recipient>();
            foreach (System.Net.Mail.MailAddress address in origAddresses)
            {
                msGraphRecipientList.Add(CreateMSGraphRecipient(address.Address));
            }
            return msGraphRecipientList;
        }

        private static MessageAttachmentsCollectionPage CreateMSGraphAttachments(System.Net.Mail.AttachmentCollection originalAttachments)
        {
            var attachmentPage = new MessageAttachmentsCollectionPage();
            foreach (System.Net.Mail.Attachment attachment in originalAttachments)
            {
                // Each attachment becomes a file attachment with all its content embedded as
                // bytes. ContentId and the inline disposition are carried over, so inline parts
                // stay inline.
                var msGraphAttachment = new FileAttachment
                {
                    Name = attachment.Name,
                    ContentType = attachment.ContentType.MediaType,
                    ContentBytes = GetBytesFromStream(attachment.ContentStream),
                    ContentId = attachment.ContentId,
                    IsInline = attachment.ContentDisposition.Inline
                };
                attachmentPage.Add(msGraphAttachment);
            }
            return attachmentPage;
        }

        private static async Task<string> GetUserRecIdAsync(GraphServiceClient graphClient, string userName)
        {
            // Gets the user by name; Graph accepts either a user principal name or an id in this
            // path.
            var user = await graphClient.Users[userName]
                .Request()
                .GetAsync();
            return user.Id;
        }

        private static async Task<bool> SendEmailAsync(GraphServiceClient graphClient, string userId, Message message)
        {
            // The true argument saves a copy in the sender's Sent Items.
            await graphClient.Users[userId]
                .SendMail(message, true)
                .Request()
                .PostAsync();
            // Always true once the post completes; failures come out as exceptions instead.
            return true;
        }
        #endregion

        #region Nested Classes
        /// <summary>
        /// For Client Application flow (daemons or service applications that run without user interaction).
        /// https://docs.microsoft.com/en-us/azure/active-directory/develop/v2-oauth2-client-creds-grant-flow
        /// This flow does not use UserId.
        /// </summary>
        internal class ClientCredentialProvider : IAuthenticationProvider
        {
            private readonly string _tenantId;
            private readonly string _clientId;
            private readonly string _clientSecret;
            private readonly string _loginUrl;
            private readonly string _resourceUrl;

            public ClientCredentialProvider(string clientId, string tenantId, string clientSecret, string loginUrl, string resourceUrl)
            {
                _tenantId = tenantId;
                _clientId = clientId;
                _clientSecret = clientSecret;
                _loginUrl = loginUrl.EndsWith(@"/") ? loginUrl.Substring(0, loginUrl.Length - 1) : loginUrl;
                _resourceUrl = resourceUrl;
            }

            async Task IAuthenticationProvider.AuthenticateRequestAsync(HttpRequestMessage request)
            {
                // The authority is the login URL plus the tenant id, which scopes the token to
                // that tenant.
                var authenticationContext = new AuthenticationContext($"{_loginUrl}/{_tenantId}");

                ClientCredential clientCred = new ClientCredential(_clientId, _clientSecret);
                // Client-credential grant: the token is issued for the resource URL, not for a
                // user, and AcquireTokenAsync is called for each HTTP request Graph sends through
                // this provider.
                AuthenticationResult authenticationResult = await authenticationContext.AcquireTokenAsync(_resourceUrl, clientCred);

                // Each Graph call carries the token as a bearer Authorization header.
                request.Headers.Add("Authorization", "Bearer " + authenticationResult.AccessToken);
            }
        }
        #endregion
    }
}
