/*
 * Try-pattern delegate: the bool result tells whether the out value was produced.
 */
namespace DataLayer.SimpleParser
{
  public delegate bool FuncTryGet<T>(out T value);
}
