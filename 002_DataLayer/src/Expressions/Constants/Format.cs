/*
 * Builds a prompt label from a name and an expression type, using Any when no type is given;
 * Prompt("Due", null) gives "Due (Any)".
 */
namespace DataLayer.Expressions.Constants
{
    public static class Format
    {
        public static string Prompt(string variableName, TypeDescriptor type)
        {
            return string.Format("{0} ({1})", variableName, type == null ? HEATExpressionType.Any : type.ExpressionType);
        }
    }
}
