using System;
using DataLayer.Extensions;

// These must be brought in after our other usings
using MailBee.Mime;
using Gmail = Google.Apis.Gmail.v1.Data;
using SysMail = System.Net.Mail;

namespace DataLayer.Email
{
    public static class MailMessageConverter
    {
        /// <summary>
        /// Converts a System.Net message to a Gmail message
        /// </summary>
        /// <param name="originalMessage">Original System.Net message</param>
        /// <returns>Converted message</returns>
        public static Gmail.Message ToGmailMessage(this SysMail.MailMessage originalMessage)
        {
            if (originalMessage == null)
            {
                throw new ArgumentNullException(nameof(originalMessage));
            }

            byte[] GetRawBytes()
            {
                using (var mailBeeMessage = new MailMessage())
                {
                    mailBeeMessage.ConvertFromSystemNetMail(originalMessage);

                    return mailBeeMessage.GetMessageRawData();
                }
            }

            return new Gmail.Message
            {
                Raw = GetRawBytes().ToBase64UrlString()
            };
        }
    }    
}
