/*
 * Levels of trust a script interpreter is created with, from least to most.
 */
namespace ScriptActionInterpreter.Security
{
    public enum ExecutionTrustLevel
    {
        Restricted,
        PartialTrust,
        FullTrust
    }
}
