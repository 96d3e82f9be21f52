/*
 * A save-and-action response that also carries a context id.
 */
using System;
using DataLayer;

namespace SaaS.WebUI.Action
{
    /// <summary>
    /// SerializableAttribute is not inherited, so this subclass needs its own.
    /// </summary>
    [Serializable]
    public class SaveActionAndContextResponse : SaveAndActionResponse
    {
        public string ContextId { get; set; }
    }
}
