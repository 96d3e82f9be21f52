/*
 * Guard helper that throws ArgumentNullException with the given parameter name when a value is
 * null.
 */
using System;

namespace Saas.Shared
{
    public static class Argument
    {
        public static void IsNotNull(string name, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }
}
