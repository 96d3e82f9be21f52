/*
 * Internal element kinds for the HTML parser: text, tags, spaces and the parts of an attribute.
 */
namespace DataLayer.Html.Parser
{
    internal enum ElementType
    {
         Text
        ,Tag
        ,Space
        ,AttributeName
        ,AttributeValue
        ,AttributeSpace
        ,AttributeEquals
    }
}
