/*
 * Holds shared OData settings and strings, all static, so every value is set once when the type is
 * first used. It covers a record cap read from app settings, the request property key used during
 * routing, key and header prefixes, percent-encoded reserved URI characters, query validation
 * limits and several prefixed data source and field names.
 */
using System;

namespace SaaS.WebUI.RestAPI.Odata.Infrastructure
{
    /// <summary>
    /// This class has all the odata constants
    /// </summary>
    public static class ODataConstants
    {
        /// <summary>
        /// Read once at type initialization. A missing setting makes Convert.ToInt32 return 0. A
        /// non-numeric setting throws, which fails initialization of the whole class.
        /// </summary>
        public static int MAX_DATA_CAP = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["DefaultMaxNumberOfRecordsRestAPI"]);
        /// <summary>
        /// Same literal that BusinessObjectRoutingConvention looks up in Request.Properties.
        /// </summary>
        public const string ODataDataSource = "ODataDataSource";

        public const string RestApiKey = "rest_api_key=";
        public const string ApiKeyHeader = "api-key ";
        public const string GroupBusinessObjectSeparator = "__";
        /// <summary>
        /// Uri.HexEscape produces the percent-encoded form of each character, giving "%2F", "%23"
        /// and "%3F".
        /// </summary>
        public static readonly string _escapedSlash = Uri.HexEscape('/');
        public static readonly string _escapedHashMark = Uri.HexEscape('#');
        public static readonly string _escapedQuestionMark = Uri.HexEscape('?');

        /// <summary>
        /// Validating against these settings permits only $filter, the length function and the
        /// listed operators. Other query options such as $top or $orderby are rejected, as are
        /// functions such as contains.
        /// </summary>
        public static Microsoft.AspNet.OData.Query.ODataValidationSettings settings = new Microsoft.AspNet.OData.Query.ODataValidationSettings
        {
            AllowedFunctions = Microsoft.AspNet.OData.Query.AllowedFunctions.Length,
            AllowedLogicalOperators = Microsoft.AspNet.OData.Query.AllowedLogicalOperators.Or | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.And | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.Not | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.LessThan | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.LessThanOrEqual | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.NotEqual | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.GreaterThanOrEqual | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.GreaterThan | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.Equal | Microsoft.AspNet.OData.Query.AllowedLogicalOperators.Has,
            AllowedArithmeticOperators = Microsoft.AspNet.OData.Query.AllowedArithmeticOperators.Add | Microsoft.AspNet.OData.Query.AllowedArithmeticOperators.Subtract | Microsoft.AspNet.OData.Query.AllowedArithmeticOperators.Multiply | Microsoft.AspNet.OData.Query.AllowedArithmeticOperators.Divide | Microsoft.AspNet.OData.Query.AllowedArithmeticOperators.Modulo,
            AllowedQueryOptions = Microsoft.AspNet.OData.Query.AllowedQueryOptions.Filter
        };
        public const string DeviceId = "dallelix_DeviceId";
        public const string MobileDataSource = "dallelix_mobiledeviceregistration";
        public const string NotificationDataSource = "dallelix_pushnotificationcorner";
        public const string EmpLoginId = "dallelix_EmpID";
        public const string EmpLink = "dallelix_EmpLink";
        public const string BioMetricToken="dallelix_BioMetricToken";
    }
}
