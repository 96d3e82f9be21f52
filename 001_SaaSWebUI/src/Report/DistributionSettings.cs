/*
 * Maps between a flat report-delivery settings object and the SSRS ExtensionSettings parameter
 * array. There are two delivery kinds. Email carries recipients, subject, comment, include flags
 * and render format. Web-service delivery carries the render format plus report and tenant ids.
 * GetDistributionSettings reads values by name, case-insensitively. GetExtensionSettings writes
 * them and skips nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceManager.SSRS.RptProvisioning.ReportServices;

namespace SaaS.WebUI.Report
{
    [Serializable]
    public class DistributionSettings
    {
        /// <summary>
        /// Extension names are compared case-insensitively, and any extension other than email is
        /// written out as web-service delivery.
        /// </summary>
        public const string EmailExtension = "Report Server Email";
        public const string WebServiceExtension = "Web Service Delivery Extension";

        public string Extension { get; set; }

        public string RenderFormat { get; set; }

        public string To { get; set; }

        public string CC { get; set; }

        public string Subject { get; set; }

        public string Comment { get; set; }

        public bool IncludeReport { get; set; }

        public bool IncludeLink { get; set; }

        /// <summary>
        /// Maps an SSRS render format to a file extension, ignoring case. For example,
        /// "excelopenxml" gives "xlsx". An unknown format comes back as given, and a missing one
        /// gives an empty string.
        /// </summary>
        public static string GetFileExtn(ParameterValueOrFieldReference[] parameterValues)
        {
            var format = GetValue(parameterValues, "RENDER_FORMAT");
            switch ((format ?? string.Empty).ToUpperInvariant())
            {
                case "PDF": return "pdf";
                case "EXCEL": return "xls";
                case "EXCELOPENXML": return "xlsx";
                case "WORD": return "doc";
                case "WORDOPENXML": return "docx";
                case "CSV": return "csv";
                case "XML": return "xml";
                case "IMAGE": return "tif";
                case "MHTML": return "mhtml";
                default: return format ?? string.Empty;
            }
        }

        /// <summary>
        /// Returns null for null input. RenderFormat is read from the email name "RenderFormat"
        /// first, then from the web-service name "RENDER_FORMAT", so both kinds read back. Each
        /// include flag is true only for the text "True", in any case.
        /// </summary>
        public static DistributionSettings GetDistributionSettings(ExtensionSettings extSettings)
        {
            if (extSettings == null)
            {
                return null;
            }

            var values = extSettings.ParameterValues;
            return new DistributionSettings
            {
                Extension = extSettings.Extension,
                RenderFormat = GetValue(values, "RenderFormat") ?? GetValue(values, "RENDER_FORMAT"),
                To = GetValue(values, "TO"),
                CC = GetValue(values, "CC"),
                Subject = GetValue(values, "Subject"),
                Comment = GetValue(values, "Comment"),
                IncludeReport = string.Equals(GetValue(values, "IncludeReport"), "True", StringComparison.OrdinalIgnoreCase),
                IncludeLink = string.Equals(GetValue(values, "IncludeLink"), "True", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Null settings default to web-service delivery in PDF. The email branch writes no report
        /// or tenant ids, and the web-service branch ignores the recipient, subject and flag
        /// fields.
        /// </summary>
        public static ExtensionSettings GetExtensionSettings(DistributionSettings settings, string reportId, string reportName, string appId)
        {
            settings = settings ?? new DistributionSettings { Extension = WebServiceExtension, RenderFormat = "PDF" };
            var values = new List<ParameterValueOrFieldReference>();
            if (string.Equals(settings.Extension, EmailExtension, StringComparison.OrdinalIgnoreCase))
            {
                Add(values, "TO", settings.To);
                Add(values, "CC", settings.CC);
                Add(values, "Subject", settings.Subject);
                Add(values, "Comment", settings.Comment);
                Add(values, "IncludeReport", settings.IncludeReport ? "True" : "False");
                Add(values, "IncludeLink", settings.IncludeLink ? "True" : "False");
                Add(values, "RenderFormat", settings.RenderFormat);
                return new ExtensionSettings { Extension = EmailExtension, ParameterValues = values.ToArray() };
            }

            Add(values, "RENDER_FORMAT", settings.RenderFormat);
            Add(values, "REPORT_ID", reportId);
            Add(values, "REPORT_NAME", reportName);
            Add(values, "TENANT_ID", appId);
            return new ExtensionSettings { Extension = WebServiceExtension, ParameterValues = values.ToArray() };
        }

        /// <summary>
        /// Null values are left out, so GetValue later returns null for them.
        /// </summary>
        private static void Add(List<ParameterValueOrFieldReference> values, string name, string value)
        {
            if (value != null)
            {
                values.Add(new ParameterValue { Name = name, Value = value });
            }
        }

        /// <summary>
        /// Only ParameterValue entries are searched, names match case-insensitively, and the first
        /// match wins. Returns null for a null array or no match.
        /// </summary>
        private static string GetValue(ParameterValueOrFieldReference[] values, string name)
        {
            if (values == null)
            {
                return null;
            }

            return values.OfType<ParameterValue>()
                .Where(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase))
                .Select(v => v.Value)
                .FirstOrDefault();
        }
    }
}
