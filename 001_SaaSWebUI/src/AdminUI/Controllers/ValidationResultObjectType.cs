/*
 * Kinds of object a validation result can point to, from business objects and fields down to
 * individual rule types.
 */
namespace SaaS.WebUI.AdminUI.Controllers
{
    public enum ValidationResultObjectType
    {
        BusinessObject,
        Property,
        Field,
        Relationship,
        Expression,
        FieldsEncryption,
        ValidatedField,
        ValidatedFieldRule,
        AutoFillRule,
        ReadOnlyRule,
        RequiredRule,
        BeforeSaveRule,
        FinalStateRule
    }
}
