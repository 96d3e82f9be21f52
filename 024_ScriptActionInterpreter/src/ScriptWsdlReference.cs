/*
 * Pairs a WSDL address with the web service connection that reaches it.
 */
using ActionShared.IntegrationService;

namespace ScriptActionInterpreter
{
    public class ScriptWsdlReference
    {
        public string Url { get; set; }

        public WebServiceConnection Service { get; set; }
    }
}
