/*
 * Holds one shared FormCounterSet in a static readonly field named Form.
 */
namespace DataLayer.Logging
{
    public static class Counters
    {
        public static readonly FormCounterSet Form = new FormCounterSet();
    }
}
