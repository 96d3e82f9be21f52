/*
 * Thrown by the validator on rejected input; the controller returns its message to the caller.
 */
using SaaS.Exceptions;
using SaaS.Shared;

namespace SaaS.WebUI.AdminUI.StoredPrompts
{
    public class StoredPromptDataException : ExceptionBase
    {
        public StoredPromptDataException(ExceptionMessage message) : base(message) { }
    }
}
