namespace DataLayer.Expressions.Constants
{
    public static class FunctionNames
    {
        public const string Prompt = "Prompt";
        public const string PromptHtml = "PromptHtml";
        public static bool IsPromptFunctionName(string functionName) =>
            (string.Equals(Prompt, functionName, System.StringComparison.OrdinalIgnoreCase)) ||
            (string.Equals(PromptHtml, functionName, System.StringComparison.OrdinalIgnoreCase));
    }
}
