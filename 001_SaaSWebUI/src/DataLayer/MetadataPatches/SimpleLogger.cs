/*
 * Collects log lines, each prefixed with a path of nested level names. PushLevel pushes names onto
 * a shared stack and returns a disposable that pops the same number of names, so a using block
 * scopes the prefix. Log formats the message, joins the current levels outermost-first with
 * LevelSeparator, and combines the two through MessageFormat before appending the result to
 * Messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.MetadataPatches
{
    public class SimpleLogger
    {
        public readonly List<string> Messages = new List<string>();

        public string LevelSeparator = "/";

        public string MessageFormat = "{0}: {1}";

        private Stack<string> Levels = new Stack<string>();


        public IDisposable PushLevel(params string[] nameList)
        {
            foreach (var name in nameList)
            {
                Levels.Push(name);
            }

            return new StackPopHelper(Levels, nameList.Length);
        }

        public void Log(string messageOrFormat, params string[] parameters)
        {
            var innerMessage = string.Format(messageOrFormat, parameters);
            // Stack enumerates top-first, so Reverse puts the outermost level first: after
            // PushLevel("A", "B"), Log("x") stores "A/B: x".
            var level = string.Format(string.Join(LevelSeparator, Levels.Reverse()));
            var finalMessage = string.Format(MessageFormat, level, innerMessage);
            Messages.Add(finalMessage);
        }

        /// <summary>
        /// Pops exactly as many names as its PushLevel call pushed, so nested using blocks unwind
        /// in order.
        /// </summary>
        private class StackPopHelper : IDisposable
        {
            private Stack<string> stack;
            private int count;

            public StackPopHelper(Stack<string> stack, int count)
            {
                this.stack = stack;
                this.count = count;
            }

            public void Dispose()
            {
                for (int i = 0; i < count; ++i)
                {
                    stack.Pop();
                }
            }
        }
    }
}
