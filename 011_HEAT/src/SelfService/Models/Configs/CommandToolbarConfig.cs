/*
 * Serializable list of command names that starts empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace HEAT.SelfService.Models.Configs
{
    [Serializable]
    public class CommandToolbarConfig
    {
        public List<string> commands = new List<string>();
    }
}
