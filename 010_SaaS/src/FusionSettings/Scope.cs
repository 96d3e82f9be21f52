/*
 * Five scopes, valued from 0 for Global through 4 for User in declaration order.
 */
namespace SaaS.FusionSettings
{
    public enum Scope
    {
        Global,
        LevelBase,
        Role,
        Team,
        User
    }
}
