/*
 * Kinds of controls on a mobile form; values are numbered from zero in order, so inserting one
 * shifts the rest.
 */
namespace SaaS.Mobile.Model.Metadata
{
    public enum ControlType
    {
        Text,
        Number,
        Currency,
        Boolean,
        Date,
        DateTime,
        Email,
        Phone,
        Url,
        HtmlField,
        Label,
        Separator,
        LinkFieldSelector,
        ValidationList
    }
}
