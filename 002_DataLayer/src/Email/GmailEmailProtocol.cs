using DataLayer.Email.Interfaces;
using HEAT.Email;
using DALSATIA.Email;
using System.Net.Mail;

namespace DataLayer.Email
{
    public class GmailEmailProtocol : IEmailProtocol
    {
        private readonly IGmailService _emailWebService;

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="emailConfig">Email Configurations/Properties</param>
        /// <param name="emailWebService"></param>
        public GmailEmailProtocol(SmtpConfig emailConfig, IGmailService emailWebService = null)
        {
            _emailWebService = emailWebService ?? new GmailWebServiceWrapper(emailConfig);
        }

        /// <summary>
        /// Send method that is not tied to any incidents
        /// </summary>
        public void Send(MailMessage message, ISessionContext sessionContext)
        {
            _emailWebService.Send(message);
        }
    }
}
