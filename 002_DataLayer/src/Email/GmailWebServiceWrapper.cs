/*
 * Sends System.Net mail through the Gmail API, using a service account that acts for the
 * configured login account. The Gmail client is built lazily from the SMTP configuration on the
 * first Send and reused after that. Send converts the message to raw form and blocks until the API
 * call finishes.
 */
using DataLayer.Email.Interfaces;
using DataLayer.Exceptions;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Services;
using HEAT.Email;
using DALSATIA.Email;
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading.Tasks;

namespace DataLayer.Email
{
    /// <summary>
    /// Facade that wraps the 3rd party Gmail API
    /// </summary>
    public class GmailWebServiceWrapper : IGmailService
    {
        private readonly SmtpConfig _emailConfig;
        protected Lazy<GmailService> _gmailService;
        /// <summary>
        /// Gmail API user id that stands for the account the credential authenticates as, here the
        /// impersonated User.
        /// </summary>
        private const string AuthenticatedUser = "me";
        private const string ApplicationName = "Quamenia Service Manager";

        public GmailWebServiceWrapper(SmtpConfig emailConfig)
        {
            _emailConfig = emailConfig;
            // Lazy<T> also caches a failure, so if the setup throws once, every later Send
            // rethrows that same exception.
            _gmailService = new Lazy<GmailService>(() =>
                InitializeGmailService(_emailConfig.Server.GmailPrivateKey,
                    _emailConfig.Server.GmailServiceAccountAddress,
                    _emailConfig.Server.Login.Account));

        }

        public void Send(MailMessage message)
        {
            // Blocking wait; a failure from the API arrives wrapped in an AggregateException.
            Task.Run(async () => await SendAsync(message.ToGmailMessage())).Wait();
        }

        private async Task SendAsync(Google.Apis.Gmail.v1.Data.Message messageToSend)
        {
            await _gmailService.Value.Users.Messages
                .Send(messageToSend, AuthenticatedUser)
                .ExecuteAsync();
        }

        protected GmailService InitializeGmailService(string privateKey, string serviceAccountAddress, string emailAddress)
        {
            try
            {
                // Turns escaped newline pairs stored in the configuration back into real line
                // breaks so the PEM key can be parsed.
                privateKey = privateKey.Replace("\\n", "\n").TrimEnd();

                var serviceInitializer = new ServiceAccountCredential(new ServiceAccountCredential.Initializer(serviceAccountAddress)
                {
                    User = emailAddress,
                    Scopes = new List<string>
                {
                    GmailService.Scope.MailGoogleCom
                }
                }.FromPrivateKey(privateKey));

                GmailService service = new GmailService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = serviceInitializer,
                    ApplicationName = ApplicationName,
                });


                return service;
            }
            catch (Exception)
            {
                throw new DataLayerException(S._E("Failed to authenticate with Google Service Account"));
            }
        }
    }
}
