/*
 * Five operation kinds; their declaration order fixes their values from 0 to 4.
 */
namespace SaaS.WebUI.Services
{
    public enum Op
    {
        Create,
        Insert,
        Update,
        Modify,
        Delete
    }
}
