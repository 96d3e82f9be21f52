
/*
 * Describes one report parameter as GetReportParameters returns it: its name and type, whether it
 * accepts null, blanks or several values, and its prompt. It also lists the parameters it depends
 * on, its valid and default values and whether those come from queries, and its State with any
 * ErrorMessage. Each value-type field has a Specified twin that marks whether it was supplied.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public class ReportParameter
    {
        public string Name { get; set; }

        public ParameterTypeEnum Type { get; set; }

        public bool TypeSpecified { get; set; }

        public bool Nullable { get; set; }

        public bool NullableSpecified { get; set; }

        public bool AllowBlank { get; set; }

        public bool AllowBlankSpecified { get; set; }

        public bool MultiValue { get; set; }

        public bool MultiValueSpecified { get; set; }

        public bool QueryParameter { get; set; }

        public bool QueryParameterSpecified { get; set; }

        public string Prompt { get; set; }

        public bool PromptUser { get; set; }

        public bool PromptUserSpecified { get; set; }

        public string[] Dependencies { get; set; }

        public bool ValidValuesQueryBased { get; set; }

        public bool ValidValuesQueryBasedSpecified { get; set; }

        public ValidValue[] ValidValues { get; set; }

        public bool DefaultValuesQueryBased { get; set; }

        public bool DefaultValuesQueryBasedSpecified { get; set; }

        public string[] DefaultValues { get; set; }

        public ParameterStateEnum State { get; set; }

        public bool StateSpecified { get; set; }

        public string ErrorMessage { get; set; }
    }
}
