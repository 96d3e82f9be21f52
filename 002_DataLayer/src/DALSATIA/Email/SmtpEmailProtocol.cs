/*
 * Sends mail over SMTP. Send builds a client from the tenant's SmtpConfig, sends synchronously and
 * disposes the client afterwards.
 */
using DataLayer;
using System.Net;
using System.Net.Mail;

namespace DALSATIA.Email
{
    public class SmtpEmailProtocol : IEmailProtocol
    {
        private readonly SmtpConfig _smtpConfig;

        public SmtpEmailProtocol(SmtpConfig smtpConfig)
        {
            _smtpConfig = smtpConfig;
        }

        public void Send(MailMessage mailMessage, ISessionContext context)
        {
            using (var smtpClient = CreateSmtpClient())
            {
                smtpClient.Send(mailMessage);
            }
        }

        public SmtpClient CreateSmtpClient()
        {
            var smtpClient = new SmtpClient(_smtpConfig.Server.Host, _smtpConfig.Server.Port)
            {
                EnableSsl = _smtpConfig.Server.UseSsl,
            };

            // Explicit credentials are set only when a login account is present; otherwise the
            // client keeps its default credential settings.
            if (_smtpConfig.Server.Login != null && !string.IsNullOrEmpty(_smtpConfig.Server.Login.Account))
            {
                smtpClient.UseDefaultCredentials = false;
                smtpClient.Credentials = new NetworkCredential(_smtpConfig.Server.Login.Account, _smtpConfig.Server.Login.Password, _smtpConfig.Server.Login.Domain);
            }

            // A zero or negative timeout keeps SmtpClient's own default. Positive values pass
            // through SendTimeout, so 150 still becomes 100000 ms.
            if ( _smtpConfig.Server.SendMailTimeout > 0)
            {
                smtpClient.Timeout = _smtpConfig.SendTimeout();
            }

            return smtpClient;
        }
    }
}
