/*
 * Resolves fields by name, functions by name and argument types, and function values from their
 * arguments.
 */
namespace DataLayer.SimpleParser
{
  using System;

  public interface IResolver
  {
    ITypeValue GetField(String name);

    Delegate GetFunction(String name, Type[] argTypes);

    ITypeValue GetFunctionValue(String identifier, ITypeValue[] args);
  }
}
