/*
 * Turns email data into a name-to-value dictionary that covers every field the resolver lists as
 * supported.
 */
using DataLayer.Email.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DataLayer.Extensions.Email
{
    public static class EmailExtensions
    {
        public static Dictionary<string,object> ToDictionary(this IEmailData emailData)
        {
            if (emailData == null)
            {
                return null;
            }
            // Each value is read through the data's string indexer by the field's property name
            // and boxed to object.
            return DataLayer.Email.EmailFieldResolver.SupportedEmailFieldPropertyInfos
                .ToDictionary(x => x.Name, x => (object)emailData[x.Name]);
        }
    }
}
