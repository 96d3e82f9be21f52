/*
 * Combines two boolean nodes with a three-state AND through their GetValue(out) methods. A false
 * return from the out overload means unknown, which the object GetValue reports as null.
 */
namespace DataLayer.SimpleParser
{
  using System;

  [Serializable]
  public sealed class LogicalAnd : ITypeValue<bool>
  {
    private ITypeValue<bool> _Left;

    private ITypeValue<bool> _Right;

    public Type Type
    {
      get { return typeof(bool); }
    }

    public LogicalAnd(ITypeValue<bool> left, ITypeValue<bool> right)
    {
      if (left == null ||
          right == null)
      {
        throw new ArgumentNullException();
      }

      _Left = left;
      _Right = right;
    }

    public object GetValue()
    {
      bool value;

      if (!GetValue(out value))
      {
        return null;
      }

      return value;
    }

    public bool GetValue(out bool value)
    {
      value = false;

      bool result;

      // An unknown left makes the whole result unknown without evaluating the right; a false left
      // is a known false and also skips the right.
      if (!_Left.GetValue(out result))
      {
        return false;
      }

      if (!result)
      {
        return true;
      }

      if (!_Right.GetValue(out result))
      {
        return false;
      }

      value = result;

      return true;
    }
  }
}
