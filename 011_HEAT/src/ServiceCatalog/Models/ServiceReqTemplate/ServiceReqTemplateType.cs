/*
 * Three kinds of template record: the template, a draft, a publication.
 */
namespace HEAT.ServiceCatalog.Models.ServiceReqTemplate
{
    public enum ServiceReqTemplateType
    {
        ServiceReqTemplate,
        Draft,
        Publication
    }
}
