/*
 * Holds named string variables with case-insensitive keys; the indexer returns null for unknown
 * names, and its setter adds a new name or overwrites an existing one.
 */
using System;
using System.Collections.Generic;

namespace HEAT.WebUI
{
    public class BaseEnvironment
    {
        private readonly Dictionary<string, string> variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IDictionary<string, string> Variables => variables;

        public string this[string name]
        {
            get { return variables.TryGetValue(name, out var value) ? value : null; }
            set { variables[name] = value; }
        }
    }
}
