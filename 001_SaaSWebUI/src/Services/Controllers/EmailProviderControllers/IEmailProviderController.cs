/*
 * Contract for email providers: resolving a mailbox id and sending one message, with success
 * reported through sent.
 */
namespace SaaS.WebUI.Services.Controllers.EmailProviderControllers
{
    public interface IEmailProviderController
    {
        string GetMailboxId(string mailboxName);

        void Send(string from, string to, string subject, string body, out bool sent);
    }
}
