/*
 * Tests that the left value equals no element of a list produced by the right ITypeValue, whose
 * Type must be assignable to IList<ITypeValue>. The elements are evaluated one by one during the
 * search.
 */
namespace DataLayer.SimpleParser
{
  using System;
  using System.Collections.Generic;

  [Serializable]
  public sealed class NotIn : ITypeValue<bool>
  {
    private ITypeValue _Left;

    private ITypeValue _Right;

    public Type Type
    {
      get { return typeof(bool); }
    }

    public NotIn(ITypeValue left, ITypeValue right)
    {
      if (left == null ||
          right == null)
      {
        throw new ArgumentNullException();
      }

      if (!typeof(IList<ITypeValue>).IsAssignableFrom(right.Type))
      {
        throw new ArgumentException();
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
      var left = _Left.GetValue();
      var right = (IList<ITypeValue>)_Right.GetValue();

      value = false;

      // The result is unknown when a value-typed left is null or the list is null, since && binds
      // tighter than ||; that path is not negated.
      if (_Left.Type.IsValueType &&
          left == null ||
          right == null)
      {
        return false;
      }

      for (var i = 0; i < right.Count && !value; i++)
      {
        var element = right[i];

        if (element == null)
        {
          continue;
        }

        var elementValue = element.GetValue();

        if (ExpressionUtility.IsEqual(left, elementValue))
        {
          value = true;
        }
      }

      // Before this line, value holds whether a match was found, so an empty list ends as a known
      // true.
      value = !value;
      
      return true;
    }
  }
}
