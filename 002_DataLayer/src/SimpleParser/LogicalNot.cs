/*
 * Inverts a boolean node's known result and passes an unknown one through unchanged, as null from
 * GetValue or as a false return from GetValue(out).
 */
namespace DataLayer.SimpleParser
{
  using System;

  [Serializable]
  public sealed class LogicalNot : ITypeValue<bool>
  {
    private ITypeValue<bool> _Value;

    public Type Type
    {
      get { return typeof(bool); }
    }

    public LogicalNot(ITypeValue<bool> value)
    {
      if (value == null)
      {
        throw new ArgumentNullException();
      }

      _Value = value;
    }

    public object GetValue()
    {
      bool value;

      if (!_Value.GetValue(out value))
      {
        return null;
      }
      
      return !value;
    }

    public bool GetValue(out bool value)
    {
      bool result;

      // The out value is set to false on the unknown path because an out parameter must be
      // assigned before the method returns.
      if (!_Value.GetValue(out result))
      {
        value = false;
        
        return false;
      }

      value = !result;

      return true;
    }
  }
}
