/*
 * Sends a System.Net.Mail message through Exchange Web Services using the tenant's SmtpConfig.
 * Send first builds an authenticated ExchangeService. It uses an OAuth client-credentials token
 * when the protocol is Exchange and MTAuthentication is AuthLogin; otherwise it uses network
 * credentials with the Exchange 2007 SP1 schema. It then copies sender, recipients, subject, body
 * and attachments into an EWS EmailMessage and blocks until sending finishes.
 */
using DataLayer;
using DALSATIA.Service.Common;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System;
using System.IO;
using System.Net;
using System.Net.Mail;

namespace DALSATIA.Email
{
    public class ExchangeWebServicesEmailProtocol : IEmailProtocol
    {
        private readonly SmtpConfig _smtpConfig;
        /// <summary>
        /// Matched against MtProtocol ignoring case, here and in EmailConfigurationController.
        /// </summary>
        public const string ExchangeConst = "EXCHANGE";
        /// <summary>
        /// Value of MTAuthentication that selects the OAuth path, compared ignoring case.
        /// </summary>
        public const string MTAuthenticationConst = "AuthLogin";
        public ExchangeWebServicesEmailProtocol(SmtpConfig smtpConfig)
        {
            _smtpConfig = smtpConfig;
        }

        public void Send(MailMessage mailMessage, ISessionContext context)
        {
            ExchangeService service = null;
            // OAuth is chosen only when config, server and authentication are all set, the
            // protocol equals EXCHANGE and the authentication equals AuthLogin, both compared
            // through ToLower. Every other case uses the credential branch below.
            if (_smtpConfig != null && _smtpConfig.Server != null && _smtpConfig.Server.MTAuthentication != null
                && _smtpConfig.Server.MtProtocol.ToLower() == ExchangeConst.ToLower() 
                && _smtpConfig.Server.MTAuthentication.ToLower()== MTAuthenticationConst.ToLower())
            {
                service= GetOAuthService();
            }
            else
            {
                // Host is parsed as a Uri, so it must be the full EWS endpoint address. The
                // timeout comes from SendTimeout in milliseconds.
                service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                service.Credentials = new NetworkCredential(_smtpConfig.Server.Login.Account, _smtpConfig.Server.Login.Password, _smtpConfig.Server.Login.Domain);
                service.Url = new Uri(_smtpConfig.Server.Host);
                service.Timeout = _smtpConfig.SendTimeout();
            }
            var message = new EmailMessage(service);
            ConvertNetMailToExchangeMail(context, mailMessage, message);
            // Wait blocks the caller until the send task finishes. A failure surfaces as an
            // AggregateException.
            message.SendAndSaveCopy().Wait();
        }

        /// <summary>
        /// Acquires an app-only token using the configured client ID and secret. The authority is
        /// the tenant ID resolved relative to ClientLoginURL, so without a trailing slash the URL's
        /// last path segment is replaced by the tenant ID. Requests then impersonate the login
        /// account.
        /// </summary>
        private ExchangeService GetOAuthService()
        {
            string clientID="";
            string clientSecret="";
            string clientTenantID="";
            string resource="";
            try
            {
                ExchangeService service =new ExchangeService();
                clientID = _smtpConfig.Server.ClientID;
                clientSecret = _smtpConfig.Server.ClientSecretKey;
                resource = _smtpConfig.Server.ClientResourceURL;
                Uri loginURL = new Uri(_smtpConfig.Server.ClientLoginURL);
                clientTenantID = _smtpConfig.Server.ClientTenantID;
                var authContext = new AuthenticationContext(new Uri(loginURL, clientTenantID).AbsoluteUri, false);
                var credential = new ClientCredential(clientID, clientSecret);
                // Result blocks until the token arrives. A failed acquisition is thrown as
                // AggregateException and handled by the catch below.
                var authResult = authContext.AcquireTokenAsync(resource, credential).Result;

                service.Url = new Uri(_smtpConfig.Server.Host);
                service.Credentials = new OAuthCredentials(authResult.AccessToken);
                service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, _smtpConfig.Server.Login.Account);
                // The anchor-mailbox header names the impersonated mailbox so Exchange can route
                // the request to it.
                service.HttpHeaders.Add("X-AnchorMailbox", _smtpConfig.Server.Login.Account);

                return service;
            }
            catch (Exception ex)
            {
                // Any failure, including an unparsable URL, is rethrown as a plain Exception. Its
                // text includes the client ID, the tenant ID and the original message.
                throw new Exception("Error while accessing the accesstoken clientID-tenantID-" + clientID + "-" + clientTenantID + ":Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null target. The source must have a From address,
        /// because it is read without a check.
        /// </summary>
        private static void ConvertNetMailToExchangeMail(ISessionContext context, MailMessage origMsg, EmailMessage exchMsg)
        {
            if (exchMsg == null)
                throw new ArgumentNullException("exchMsg", "SendEmail ConvertNetMailToExchangeMail: Exchange message is null.");

            exchMsg.From = CreateExchangeMailAddress(context, nameof(origMsg.From), origMsg.From.Address, origMsg.From.DisplayName);
            ConverNetToExchangeAddresses(context, nameof(origMsg.To), origMsg.To, exchMsg.ToRecipients);
            // "Cc" is written as a literal because MailMessage calls this property CC. The field
            // name only shows up in error messages.
            ConverNetToExchangeAddresses(context, "Cc", origMsg.CC, exchMsg.CcRecipients);
            ConverNetToExchangeAddresses(context, nameof(origMsg.Bcc), origMsg.Bcc, exchMsg.BccRecipients);

            exchMsg.Subject = origMsg.Subject;
            exchMsg.Body = new MessageBody(origMsg.IsBodyHtml ? BodyType.HTML : BodyType.Text, origMsg.Body);

            // i counts the attachments already added, so the ContentId is set on the entry just
            // added. This assumes the target collection started empty.
            int i = 0;
            foreach (var attachm in origMsg.Attachments)
            {
                // A copy of each content stream is attached, so the source stream's position is
                // left unchanged.
                exchMsg.Attachments.AddFileAttachment(attachm.Name, CloneStream(attachm.ContentStream));
                exchMsg.Attachments[i].ContentId = attachm.ContentId;
                i++;
            }
        }

        private static void ConverNetToExchangeAddresses(ISessionContext context, string field, MailAddressCollection origAddresses, EmailAddressCollection tgtAddresses)
        {
            foreach (var origAddr in origAddresses)
            {
                tgtAddresses.Add(CreateExchangeMailAddress(context, field, origAddr.Address, origAddr.DisplayName));
            }
        }

        /// <summary>
        /// Blank display names become null. An error from the EmailAddress constructor becomes an
        /// EmailAddressFormatException whose message is localized from the current HTTP request.
        /// The message names the address, the display name and the field, and the inner error text
        /// is appended to both its parts.
        /// </summary>
        private static EmailAddress CreateExchangeMailAddress(ISessionContext context, string field, string address, string displayName = null)
        {
            displayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName;

            try
            {
                return new EmailAddress(displayName, address);
            }
            catch (Exception ex)
            {
                var message = S._E(context.GetHttpContext().Request, "Invalid email address '{0}'{1} in field {2}.", address, displayName == null ? "" : ", display name '" + displayName + "',", field);
                message.InternalMessage += ex.Message;
                message.LocalizedMessage += ex.Message;
                throw new EmailAddressFormatException(message, ex);
            }
        }

        /// <summary>
        /// Copies from the current position to the end into a MemoryStream rewound to 0, then
        /// restores the source position even if the copy fails. Example: a 100-byte stream at
        /// position 10 yields a 90-byte clone, and the source returns to 10. The source must be
        /// seekable, and its length must fit in an int.
        /// </summary>
        private static Stream CloneStream(Stream contentStream)
        {
            var clone = new MemoryStream((int)contentStream.Length);
            var startPos = contentStream.Position;
            try
            {
                contentStream.CopyTo(clone);
                clone.Position = 0;
            }
            finally
            {
                contentStream.Position = startPos;
            }
            return clone;

        }
    }
}
