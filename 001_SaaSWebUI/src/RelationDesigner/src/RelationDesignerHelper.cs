namespace SaaS.WebUI.RelationDesigner.src
{
    public static class RelationDesignerHelper
    {
        public const string OtherKeyWord = "(other)";

        public static string GetTableFromKey(string key)
        {
            return key.Substring(0, key.IndexOf("."));
        }

        // real key looks like table.(other)tag, we cut away everything 
        // but last dot and put secondTableRef instead
        public static string ComposeSecondKey(string secondTableRef, string key)
        {
            return string.Format("{0}{1}", secondTableRef, key.Substring(key.IndexOf(".")));
        }
    }
}
