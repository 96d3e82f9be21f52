using System.Collections.Generic;

namespace GBU
{
    // Reads the rows of a downloaded file.
    public abstract class DataProcessor
    {
        protected DataProcessor(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public abstract IEnumerable<RawObject> Read(string fileName);
    }
}
