/*
 * Contract for a transport that sends a System.Net.Mail message within a session context.
 */
using System.Net.Mail;
using DataLayer;

namespace DALSATIA.Email
{
    public interface IEmailProtocol
    {
        void Send(MailMessage mailMessage, ISessionContext context);
    }
}
