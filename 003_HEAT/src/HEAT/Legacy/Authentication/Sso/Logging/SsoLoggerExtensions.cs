/*
 * Extension methods that build SsoLogEntry objects at debug, info, warning and error severity and
 * pass them to an ISsoLogger. Every logging path goes through Write, which ignores a null logger.
 * Formatted details go through Format, which never throws on a bad format string. PrepareXmlForLog
 * stands apart: it pretty-prints XML for log output and falls back to the original text when it
 * cannot parse it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using Severity = Uno.Authentication.Logging.Severity;

namespace HEAT.Legacy.Authentication.Sso.Logging
{
    public static class SsoLoggerExtensions
    {
        /// <summary>
        /// Takes the details verbatim with an explicit detail kind, whereas the format-based
        /// overloads always use Simple.
        /// </summary>
        public static void LogDebug(this ISsoLogger logger, string action, string details, ClientLogDetailType detailType)
        {
            Write(logger, Severity.Debug, null, action, details, detailType);
        }

        public static void LogDebug(this ISsoLogger logger, string action, string detailsFormat, params object[] args)
        {
            Write(logger, Severity.Debug, null, action, Format(detailsFormat, args), ClientLogDetailType.Simple);
        }

        public static void LogInfo(this ISsoLogger logger, string action, string detailsFormat, params object[] args)
        {
            Write(logger, Severity.Info, null, action, Format(detailsFormat, args), ClientLogDetailType.Simple);
        }

        public static void LogWarning(this ISsoLogger logger, string action, string detailsFormat, params object[] args)
        {
            Write(logger, Severity.Warning, null, action, Format(detailsFormat, args), ClientLogDetailType.Simple);
        }

        public static void LogError(this ISsoLogger logger, Exception exception, string action, string detailsFormat, params object[] args)
        {
            Write(logger, Severity.Error, exception, action, Format(detailsFormat, args), ClientLogDetailType.Simple);
        }

        public static string PrepareXmlForLog(this string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return xml;
            }

            try
            {
                // Setting XmlResolver to null stops external resources from being resolved while
                // the XML loads.
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(xml);
                // The output is indented and has no XML declaration.
                var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
                using (var writer = new StringWriter(CultureInfo.InvariantCulture))
                {
                    using (var xmlWriter = XmlWriter.Create(writer, settings))
                    {
                        doc.Save(xmlWriter);
                    }
                    // This is read after the XmlWriter is disposed, so its buffered output has
                    // already been flushed into the StringWriter.
                    return writer.ToString();
                }
            }
            catch (XmlException)
            {
                // Text that is not well-formed XML is logged unchanged.
                return xml;
            }
        }

        private static string Format(string format, object[] args)
        {
            // With no arguments the format comes back as-is, so literal braces in a plain message
            // never cause an error.
            if (format == null || args == null || args.Length == 0)
            {
                return format;
            }

            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                // A bad format does not throw: "id {1}" with the single argument 42 yields "id {1}
                // 42".
                return format + " " + string.Join(", ", args);
            }
        }

        private static void Write(ISsoLogger logger, Severity severity, Exception exception, string action, string details, ClientLogDetailType detailType)
        {
            // A null logger turns every logging call into a no-op.
            if (logger == null)
            {
                return;
            }

            // An exception logged with null details is tagged Exception, whatever kind the caller
            // asked for.
            logger.Log(new SsoLogEntry
            {
                Severity = severity,
                Exception = exception,
                Action = action,
                Details = details,
                DetailType = exception != null && details == null ? ClientLogDetailType.Exception : detailType
            });
        }
    }
}
