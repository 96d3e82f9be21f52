/*
 * The Option case that holds a value; ToString gives the value's text, or empty for a null value.
 */
namespace SaaS.Shared
{
    public class Just<T> : Option<T>
    {
        public Just(T value)
        {
            Value = value;
        }

        public T Value { get; }

        public override bool HasValue => true;

        public override string ToString()
        {
            return Value == null ? string.Empty : Value.ToString();
        }
    }
}
