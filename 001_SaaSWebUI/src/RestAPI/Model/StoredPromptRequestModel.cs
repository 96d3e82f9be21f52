namespace SaaS.WebUI.RestAPI.Model
{
    public class StoredPromptRequestModel
    {
        public string RecId { get; set; }
        public string PromptName { get; set; }
        public string PromptDetails { get; set; }
        public string PromptType { get; set; }
        public string Association { get; set; }
        public bool IsMultiline { get; set; }
        public bool IsFixedLength { get; set; }
        public short FixedLength { get; set; }
        public bool IsCurrency { get; set; }
        public short DecimalPrecision { get; set; }
        public string DefaultValue { get; set; }
        public string DefaultValueExpression { get; set; }
        public string ObjectName { get; set; }
        public string FieldName { get; set; }
        public string Constraints { get; set; }
        public bool RePrompt { get; set; }
        public bool OnlyFromList { get; set; }
        public bool ReturnDiffField { get; set; }
        public int PromptBoxHeight { get; set; }
        public int PromptBoxWidth { get; set; }
    }
}
