/*
 * Whether a mobile edit creates a record or updates one.
 */
namespace SaaS.Mobile.Model.Models
{
    public enum EditOperator
    {
        Create,
        Update
    }
}
