/*
 * Wraps the connection definition that a script job's connection carries.
 */
namespace ScriptActionInterpreter
{
    public class ScriptJobConnection
    {
        public ScriptConnectionDefinition Connection { get; set; }
    }
}
