/*
 * Holds one parameter's configuration. Setting CalculationType also sets ParameterCalcType from
 * the text's prefix, and IsMetricCalculation and IsExpressionCalculation combine that type with
 * IsCalculated. The colorizer and calculation settings are kept as JSON strings and parsed only
 * when requested.
 */
namespace SaaS.WebUI.BusinessValueDashboard
{
    public class BVDParameterTemplateItem
    {
        private string _calculationType;
        private BVDParameterCalcType _parameterCalcType;

        public string ReportId { get; set; }

        public string ReportName { get; set; }

        public string ParameterRecId { get; set; }

        public string ParameterName { get; set; }

        public string ParameterDesc { get; set; }

        public string DisplayFormat { get; set; }

        public string Symbol { get; set; }

        public bool SuffixSymbol { get; set; }

        /// <summary>
        /// Being a byte, the sort order is limited to the range 0–255.
        /// </summary>
        public byte SortOrder { get; set; }

        public bool IsCalculated { get; set; }

        /// <summary>
        /// Each set recomputes ParameterCalcType. Setting null leaves the previous
        /// ParameterCalcType unchanged.
        /// </summary>
        public string CalculationType
        {
            get
            {
                return _calculationType;
            }
            set
            {
                _calculationType = value;

                SetParameterCalcType();
            }
        }

        /// <summary>
        /// Lowercases the text and checks its prefix. For example, "Metric Sum" gives Metric,
        /// "EXPRESSION" gives Expression, and "Count" gives None.
        /// </summary>
        private void SetParameterCalcType()
        {
            if (_calculationType != null)
            {
                if (_calculationType.ToLower().StartsWith("metric"))
                {
                    ParameterCalcType = BVDParameterCalcType.Metric;
                }
                else if (CalculationType.ToLower().StartsWith("expression"))
                {
                    ParameterCalcType = BVDParameterCalcType.Expression;
                }
                else
                {
                    ParameterCalcType = BVDParameterCalcType.None;
                }
            }
        }

        /// <summary>
        /// Can also be set directly, but a later CalculationType assignment overwrites it.
        /// </summary>
        public BVDParameterCalcType ParameterCalcType
        {
            get
            {
                return _parameterCalcType;
            }
            set
            {
                _parameterCalcType = value;
            }
        }
        public string CalculationConfig { get; set; }

        public string ColorizerConfig { get; set; }

        public bool ShowInResult { get; set; }

        public bool ShowInBaselineInput { get; set; }

        public bool ShowInChart { get; set; }

        public string CalculationTypeRecId { get; set; }

        public string DisplayFormatRecId { get; set; }

        /// <summary>
        /// Both conditions must hold, so a Metric type with IsCalculated set to false gives false.
        /// </summary>
        public bool IsMetricCalculation
        {
            get
            {
                return IsCalculated && ParameterCalcType == BVDParameterCalcType.Metric;
            }
        }

        public bool IsExpressionCalculation
        {
            get
            {
                return IsCalculated && ParameterCalcType == BVDParameterCalcType.Expression;
            }
        }

        /// <summary>
        /// Parses ColorizerConfig each time it is called and returns a new object. Later changes to
        /// that object are not written back to the string.
        /// </summary>
        internal BVDParameterColorizerConfig GetColorizerConfig()
        {
            return JsonReadWrite.JsonObject.JsonToObject<BVDParameterColorizerConfig>(this.ColorizerConfig);
        }

        /// <summary>
        /// Parses CalculationConfig as a BVDSearchConfig on every call.
        /// </summary>
        internal BVDSearchConfig GetSearchADetailedConfig()
        {
            return JsonReadWrite.JsonObject.JsonToObject<BVDSearchConfig>(this.CalculationConfig);
        }
    }
}
