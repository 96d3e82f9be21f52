/*
 * Holds a list of WSDL references that starts empty rather than null.
 */
using System.Collections.Generic;

namespace ScriptActionInterpreter
{
    public class ScriptConnectionDefinition
    {
        public List<ScriptWsdlReference> Wsdl { get; set; } = new List<ScriptWsdlReference>();
    }
}
