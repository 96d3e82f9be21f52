/*
 * Adds fields to a node element; Build returns the owning template.
 */
namespace ServiceManager.XSLBuilder.Interfaces
{
    public interface IFieldNodeBuilder
    {
        IFieldBuilder AddField(string name);

        IImportTemplateBuilder Build();
    }
}
