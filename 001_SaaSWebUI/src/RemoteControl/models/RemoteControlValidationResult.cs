/*
 * Outcome of a credential check: a validity flag and, on failure, the exception message.
 */
using System;

namespace SaaS.WebUI.RemoteControl.models
{
    [Serializable]
    public class RemoteControlValidationResult
    {
        public bool IsValid { get; set; }

        public string ErrorMessage { get; set; }
    }
}
