/*
 * Sends an e-mail about a record. First, each of the action's expressions is evaluated once on the
 * record, giving a list of strings. Those strings fill the "$(N)" placeholders of the subject, the
 * body and any address templates. AddAddresses builds the To, Cc, Bcc and From addresses from
 * literal addresses, the record's field values and filled templates, split on ';' and ','. A
 * message with no recipient is reported as an error and is not sent. An SMTP failure becomes an
 * error on the response and is not thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Mail;
using System.Text.RegularExpressions;
using DataLayer;
using DataLayer.Security.Password;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Action
{
    public class SendEmailActionDef : SystemActionDef
    {
        // a template's "$(N)" stands for the value of the action's N-th expression
        private static readonly Regex Placeholder = new Regex(@"\$\((\d+)\)", RegexOptions.Singleline);

        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            var meta = (SendEmailActionMetaData)ActionDef;
            var values = new List<string>();
            // The loop runs to the length of the longer list, and entry i pairs a parsed
            // expression with its text. Where one list is shorter, its entry is null and Evaluate
            // uses the other one. For example, 2 expressions and 3 texts give 3 values, and the
            // third comes from its text alone.
            for (int i = 0; i < Math.Max(meta.Expressions?.Count ?? 0, meta.ExpressionsText?.Count ?? 0); i++)
            {
                values.Add(Evaluate(transaction, recId, meta.Expressions != null && i < meta.Expressions.Count ? meta.Expressions[i] : null,
                    meta.ExpressionsText != null && i < meta.ExpressionsText.Count ? meta.ExpressionsText[i] : null));
            }

            using (var message = new MailMessage())
            using (var client = new SmtpClient())
            {
                AddAddresses(transaction, recId, meta.To, values, message.To);
                AddAddresses(transaction, recId, meta.Cc, values, message.CC);
                AddAddresses(transaction, recId, meta.Bcc, values, message.Bcc);
                // From is collected separately because MailMessage.From holds a single address.
                // Only the first collected address is used, and if none is collected From stays
                // unset.
                var from = new MailAddressCollection();
                AddAddresses(transaction, recId, meta.From, values, from);
                if (from.Count > 0)
                {
                    message.From = from[0];
                }
                // The check runs after all three lists are filled, so a message with only Bcc
                // recipients is still sent.
                if (message.To.Count + message.CC.Count + message.Bcc.Count == 0)
                {
                    response.errors.AddError(S._S("The e-mail quick action '{0}' has no recipient.", ActionDef.Name));
                    return;
                }

                message.Subject = Fill(meta.Subject, values);
                message.Body = Fill(meta.BodyText, values);
                message.IsBodyHtml = meta.IsHtml;
                PasswordPolicy.ApplyMailSettings(client, message);
                try
                {
                    // Only SmtpException is turned into an action error. Any other exception,
                    // including one raised while the addresses were added, propagates to the
                    // caller.
                    client.Send(message);
                }
                catch (SmtpException ex)
                {
                    response.errors.AddError(S._S("The e-mail quick action '{0}' failed: {1}", ActionDef.Name, ex.Message));
                }
            }
        }

        private string Evaluate(ObjectTransaction transaction, string recId, ExpressionMetaData expression, string expressionText)
        {
            // When there is no parsed expression, its text is parsed as a "Text" expression
            // against the action's table. If both the expression and its text are null, the value
            // is null.
            expression = expression ?? ParseExpressionText(expressionText, "Text", ActionDef.TableRef, null, false, transaction.SessionContext);
            object value = expression == null ? null
                : transaction.EvalExpression(recId, expression, (IFieldResolver)null, actionId: ActionDef.Id, actionObjectType: ActionDef.TableRef);
            // Converting with the invariant culture keeps numbers and dates the same whatever the
            // session's culture. A null result ends as an empty string, so values never holds
            // null.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static string Fill(string template, List<string> values)
        {
            // Indices are zero-based. With values ["Ann","42"], "Hi $(0), #$(1)$(5)" becomes "Hi
            // Ann, #42", because index 5 is out of range and becomes empty. A number too large for
            // int also fails TryParse and becomes empty.
            return template == null ? string.Empty
                : Placeholder.Replace(template, m => int.TryParse(m.Groups[1].Value, out int n) && n < values.Count ? values[n] : string.Empty);
        }

        // the addresses of a line: its own addresses, the values of the record's fields it names, and its filled templates
        private void AddAddresses(ObjectTransaction transaction, string recId, SendEmailAddressLine line, List<string> values, MailAddressCollection target)
        {
            if (line == null)
            {
                return;
            }

            var addresses = new List<string>();
            addresses.AddRange(line.Addresses ?? new List<string>());
            foreach (string field in line.Fields ?? new List<string>())
            {
                // Each field name is turned into the expression text "$(name)" and evaluated on
                // the record. Its value joins the list as one more address string.
                addresses.Add(Evaluate(transaction, recId, null, "$(" + field + ")"));
            }
            foreach (string template in line.Expressions ?? new List<string>())
            {
                addresses.Add(Fill(template, values));
            }

            foreach (string address in addresses)
            {
                foreach (string part in address.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (!string.IsNullOrWhiteSpace(part))
                    {
                        target.Add(part.Trim());
                    }
                }
            }
        }
    }
}
