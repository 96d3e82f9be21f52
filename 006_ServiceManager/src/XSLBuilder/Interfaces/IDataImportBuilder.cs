/*
 * Root of the fluent import builder: add variables and templates, then BuildFiles returns the
 * stylesheet text.
 */
namespace ServiceManager.XSLBuilder.Interfaces
{
    public interface IDataImportBuilder
    {
        IDataImportBuilder AddVariable(string name, string selectPath);

        IImportTemplateBuilder AddImportTemplate(string name);

        void BuildFiles(out string generatedXsl);
    }
}
