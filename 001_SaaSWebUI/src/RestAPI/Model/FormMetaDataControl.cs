namespace SaaS.WebUI.RestAPI.Model
{
    public class FormMetaDataControl
    {
        public string FieldName { get; set; }
        public string Label { get; set; }
        public string Type { get; set; }
        public int Length { get; set; }
        public int scale { get; set; }
        public string ReferenceBO { get; set; }
        public string ReferenceBODisplayField { get; set; }
        public bool isRequired { get; set; }
        public FlexControlDetails FlexControl { get; set; }
    }
}
