/*
 * Declares an empty marker interface for business rule definitions.
 */
namespace SaaS.ComponentConfigDefinition
{
    public interface IBusinessRuleDef
    {
    }
}
