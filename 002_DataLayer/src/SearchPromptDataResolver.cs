/*
 * Resolves a prompt by exact, case-sensitive match of the name against each prompt's Label,
 * returning the first match or null.
 */
using System.Collections.Generic;

namespace DataLayer
{
    public sealed class SearchPromptDataResolver : IPromptResolver
    {
        private readonly List<PromptData> _prompts;

        public SearchPromptDataResolver(List<PromptData> prompts)
        {
            _prompts = prompts;
        }

        public PromptData FindPromptData(string name, IExpressionEvalContext ec)
        {
            return _prompts.Find(p => p.Label == name);
        }
    }
}
