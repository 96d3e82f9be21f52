/*
 * Typed form of ITypeValue whose GetValue reports success and returns the value as T.
 */
namespace DataLayer.SimpleParser
{
  public interface ITypeValue<T> : ITypeValue
  {
    bool GetValue(out T value);
  }
}
