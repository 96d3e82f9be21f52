/*
 * Singleton prompt resolver that answers every lookup with a new null prompt, ignoring the name
 * and context; Lazy creates the instance on first access.
 */
using System;

namespace DataLayer
{
    public class NullPromptResolver : IPromptResolver
    {
        private NullPromptResolver()
        {
        }

        public static IPromptResolver Instance => instance.Value;

        public PromptData FindPromptData(string name, IExpressionEvalContext ec)
        {
            return PromptData.CreateNullPromptData();
        }

        private static readonly Lazy< IPromptResolver> instance =
            new Lazy<IPromptResolver>(() => { return new NullPromptResolver(); });
    }
}
