/*
 * Extends StringReader to count the characters consumed through both Read overloads, so Position
 * tells callers how far into the string reading has got.
 */
using System.IO;

namespace SaaS.Shared
{
    public class CountingStringReader : StringReader
    {
        public CountingStringReader(string s)
            : base(s)
        {
        }

        public int Position { get; private set; }

        public override int Read()
        {
            var c = base.Read();
            if (c != -1)
            {
                // At the end of the string Read returns -1, which must not advance the count.
                Position++;
            }

            return c;
        }

        public override int Read(char[] buffer, int index, int count)
        {
            var read = base.Read(buffer, index, count);
            Position += read;
            return read;
        }
    }
}
