/*
 * Sets the text of one field; Build returns its field node.
 */
namespace ServiceManager.XSLBuilder.Interfaces
{
    public interface IFieldBuilder
    {
        IFieldBuilder SetFieldValue(string value);

        IFieldNodeBuilder Build();
    }
}
