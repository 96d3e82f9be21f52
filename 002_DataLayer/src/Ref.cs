/*
 * Mutable holder for a value of type T; ToString returns null when Value is null.
 */
namespace DataLayer
{
    public class Ref<T>
    {
        public Ref()
        {
        }

        public Ref(T value)
        {
            Value = value;
        }

        public T Value { get; set; }

        public override string ToString()
        {
            return Value?.ToString();
        }
    }
}
