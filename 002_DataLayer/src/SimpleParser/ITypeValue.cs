/*
 * A value paired with its runtime Type; GetValue returns it as object.
 */
namespace DataLayer.SimpleParser
{
  using System;

  public interface ITypeValue
  {
    Type Type { get; }

    object GetValue();
  }
}
