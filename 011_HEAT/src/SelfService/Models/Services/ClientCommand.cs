/*
 * Serializable command record holding an id, confirmation text, a scope and an untyped payload
 * object.
 */
using System;

namespace HEAT.SelfService.Models.Services
{
    [Serializable]
    public class ClientCommand
    {
        public string CommandId { get; set; }

        public string Confirmation { get; set; }

        public string Scope { get; set; }

        public object CommandData { get; set; }
    }
}
