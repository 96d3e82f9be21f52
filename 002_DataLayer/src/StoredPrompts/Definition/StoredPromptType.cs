/*
 * Lists the accepted stored prompt type strings; some values differ from their constant names,
 * such as Logical being "Boolean".
 */
namespace DataLayer.StoredPrompts.Definition
{
    public class StoredPromptType
    {
        public const string PickList = "Pick List";
        public const string Table = "Table";
        public const string Collection = "Collection";
        public const string Text = "Text";
        public const string DateTime = "Date/Time";
        public const string Logical = "Boolean";
        public const string Number = "Number";
    }
}
