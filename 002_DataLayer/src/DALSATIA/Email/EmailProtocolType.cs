/*
 * Transports an email can go through: SMTP, Exchange Web Services, Microsoft Graph or Gmail.
 */
namespace DALSATIA.Email
{
    public enum EmailProtocolType
    {
        Smtp,
        ExchangeWebServices,
        MicrosoftGraph,
        Gmail
    }
}
