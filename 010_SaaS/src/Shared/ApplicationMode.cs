/*
 * Modes valued 0 Default, 1 Standalone and 2 Embedded, with the values set explicitly.
 */
namespace SaaS.Shared
{
    public enum ApplicationMode
    {
        Default = 0,
        Standalone = 1,
        Embedded = 2
    }
}
