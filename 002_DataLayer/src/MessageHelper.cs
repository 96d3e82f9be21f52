/*
 * Builds the text and severity of a message from attributes placed on MessageEnum members, and
 * writes a MessageLog entry as a row in a database table. GenerateMessage reads the member's
 * StringValueAttribute template, splits it into literal and {name} tokens, and replaces each token
 * with the matching parameter. LookupSeverity reads StringSeverityAttribute in the same way.
 * RecursiveLogToDatabase reads a MessageLog's Message and SeverityValue, which call back into
 * those two methods, so both run again each time an entry is logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    /// <summary>
    /// Generate string messages based on StringValue attributes in MessageEnum
    /// </summary>
    public class MessageHelper
    {
        /// <summary>
        /// Returns the template with its placeholders filled. Exceptions from the lookup are
        /// swallowed, and the method then returns whatever result held at that moment: the initial
        /// placeholder text, or the raw template if the failure came after it was read.
        /// </summary>
        public static string GenerateMessage(MessageEnum ExceptionMessageEnum, IDictionary<string, object> MessageParameters)
        {
            string result = "Unknown - not set!";

            // Sanitize parameters, we can have no parameters
            MessageParameters = MessageParameters ?? new Dictionary<string, object>();

            try
            {
                // GetField finds the member by its ToString name; a value that is not a single
                // defined member has no such field, GetField returns null, and the exception that
                // follows is caught below.
                StringValueAttribute[] attributes = ExceptionMessageEnum.GetType().GetField(ExceptionMessageEnum.ToString()).GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];

                if (attributes.Count() == 0)
                {
                    result = ExceptionMessageEnum.ToString() + " does not have a StringAttribute assigned to it. This is wrong.";
                }
                else
                {
                    // Only the first StringValueAttribute on the member is used.
                    result = attributes[0].Value;

                    string messagePrefixTest = result;

                    int index = 0;
                    List<string> messageWords = new List<string>();
                    // Splits the remaining text into tokens, taking from the front each time: a
                    // token that starts at "{" runs through the first "}", otherwise a literal
                    // runs up to the next "{". For example, "Table {name} missing" gives "Table "
                    // and "{name}" here, and " missing" is added after the loop.
                    while ((index = messagePrefixTest.IndexOf("{")) > -1)
                    {
                        // index is not recomputed after this branch removes text, so only one
                        // branch runs per pass; the next pass finds the next brace.
                        if (index == 0)
                        {
                            int endIdex = messagePrefixTest.IndexOf("}");
                            if (endIdex == -1)
                            {
                                // With no closing brace the rest of the text becomes one token; it
                                // then fails the EndsWith("}") test below and is output as
                                // written, so "Value {abc" stays unchanged.
                                endIdex = messagePrefixTest.Length - 1;
                            }

                            messageWords.Add(messagePrefixTest.Substring(0, endIdex + 1));
                            messagePrefixTest = messagePrefixTest.Remove(0, endIdex + 1);
                        }
                        if (index != 0)
                        {
                            // Takes the literal text before the next brace as its own token.
                            int endIdex = messagePrefixTest.IndexOf("{");
                            if (endIdex == -1)
                            {
                                messageWords.Add(messagePrefixTest.Substring(0, messagePrefixTest.Length));
                                messagePrefixTest = messagePrefixTest.Remove(0, messagePrefixTest.Length);
                            }
                            else
                            {
                                messageWords.Add(messagePrefixTest.Substring(0, endIdex));
                                messagePrefixTest = messagePrefixTest.Remove(0, endIdex);
                            }
                        }
                    }

                    // Keeps text after the last placeholder, or a whole template with no braces,
                    // as the final literal.
                    if (messagePrefixTest.Length > 0)
                    {
                        messageWords.Add(messagePrefixTest);
                    }

                    // Only tokens that both start with "{" and end with "}" are replaced, using
                    // the text between the braces as the key, so "{name}" looks up "name"; a
                    // missing key or null value gives an empty string. The tokens are then joined
                    // in their original order.
                    result = messageWords.ToArray().Select(x =>
                                                               {
                                                                   if (x.StartsWith("{") && x.EndsWith("}"))
                                                                   {
                                                                       // If a parameter's ToString throws, x keeps the
                                                                       // brace token, so the placeholder appears as written
                                                                       // in the output.
                                                                       try
                                                                       {
                                                                           string s = x.Substring(1, x.Length - 2);
                                                                           x = MessageParameters.ContainsKey(s) &&
                                                                               MessageParameters[s] != null ? MessageParameters[s].ToString() : string.Empty;
                                                                       }
                                                                       catch
                                                                       { }
                                                                   }

                                                                   return x;
                                                               }

                                                      ).
                        Aggregate("", (key, p) => key + p);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Insert messagelog information into the database
        /// </summary>
        public static void RecursiveLogToDatabase(MessageLog messageLog, IConnection connection, DateTime Runtime, int RunNumber)
        {
            try
            {
                // The using block disposes the insert after it runs; reading Message and
                // SeverityValue here performs the template substitution and severity lookup at
                // logging time.
                using (Insert insert = new Insert("Frs_Messages", "converter", null))
                {
                    insert.SetValue("MessageId", ODB.NewGuid(connection.ApplicationID));
                    insert.SetValue("ChildMessageId");
                    insert.SetValue("MessageTypeId", (int)messageLog.ExceptionMessageEnum);
                    insert.SetValue("MessageTypeEnum", messageLog.ExceptionMessageEnum.ToString());
                    insert.SetValue("MessageType", messageLog.GetType().ToString());
                    insert.SetValue("MessageSeverityId", (int)messageLog.SeverityValue);
                    insert.SetValue("RecId", messageLog.RecId);
                    insert.SetValue("Message", messageLog.Message);
                    insert.SetValue("TargetSite");
                    insert.SetValue("StackTrace");
                    insert.SetValue("CreatedDateTime", Runtime);
                    insert.SetValue("RunNumber", RunNumber);
                    insert.SetValue("DatabaseVersion", "723");

                    // Execute runs on the connection supplied by the caller, whose ApplicationID
                    // also seeds the MessageId above.
                    insert.Connection = connection;
                    insert.Execute();
                }
            }
            catch (Exception)
            {
                // No failure is rethrown, including a null messageLog or connection, so the caller
                // does not learn that the row was not written.
                Debugger.Break();
            }
        }



        /// <summary>
        /// Determine the severity of the message type
        /// </summary>
        public static MessageLogSeverityEnum LookupSeverity(MessageEnum ExceptionMessageEnum)
        {
            // Same reflection lookup as GenerateMessage, but no try block surrounds it, so an
            // exception here reaches the caller.
            StringSeverityAttribute[] attributes = ExceptionMessageEnum.GetType().GetField(ExceptionMessageEnum.ToString()).GetCustomAttributes(typeof(StringSeverityAttribute), false) as StringSeverityAttribute[];

            if (attributes.Count() == 0)
            {
                // Members without a StringSeverityAttribute default to Error; otherwise only the
                // first attribute is read.
                return MessageLogSeverityEnum.Error;
            }

            return attributes[0].Value;
        }
    }

    /// <summary>
    /// Allows setting the StringValue of an diverse enum object for message generation
    /// </summary>
    public class StringValueAttribute : Attribute
    {
        /// <summary>
        /// Template read by GenerateMessage, in which each {name} segment is replaced by a
        /// parameter value.
        /// </summary>
        private string _value;

        public StringValueAttribute(string value)
        {
            _value = value;
        }

        public string Value
        {
            get { return _value; }
        }
    }

    /// <summary>
    /// Allows setting the Severity of an diverse enum object for message generation
    /// </summary>
    public class StringSeverityAttribute : Attribute
    {
        /// <summary>
        /// Severity that LookupSeverity returns for the enum member carrying this attribute.
        /// </summary>
        private MessageLogSeverityEnum _value;

        public StringSeverityAttribute(MessageLogSeverityEnum value)
        {
            _value = value;
        }

        public MessageLogSeverityEnum Value
        {
            get { return _value; }
        }
    }
}
