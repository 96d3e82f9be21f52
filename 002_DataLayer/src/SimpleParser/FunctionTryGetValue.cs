/*
 * Wraps a FuncTryGet<T> delegate as a typed value. Each GetValue call invokes the delegate again,
 * and a false return means no value, which the object overload reports as null.
 */
namespace DataLayer.SimpleParser
{
  using System;

  [Serializable]
  public sealed class FunctionTryGetValue<T> : ITypeValue<T>
    where T : struct
  {
    private FuncTryGet<T> _Method;

    public Type Type
    {
      get { return typeof(T); }
    }

    public FunctionTryGetValue(FuncTryGet<T> method)
    {
      if (method == null)
      {
        throw new ArgumentNullException();
      }

      _Method = method;
    }

    public Object GetValue()
    {
      T value;
      
      if (!_Method.Invoke(out value))
      {
        return null;
      }

      return value;
    }

    public bool GetValue(out T value)
    {
      return _Method.Invoke(out value);
    }
  }
}
