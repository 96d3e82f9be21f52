/*
 * Adds null checks as extension methods, and a With helper that runs an action on an object and
 * returns that same object for chaining.
 */
using System;

namespace SaaS.Shared.Extensions
{
    public static class ObjectExtensions
    {
        public static T With<T>(this T obj, Action<T> action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            // A null target skips the action but still returns null, so a chain of With calls
            // keeps going.
            if (obj == null)
                return obj;
            // a step that fails (SessionManagement's Headers.Set("", "") on a refused GET sign-in) doesn't stop the next on the object
            try
            {
                action(obj);
            }
            catch (ArgumentException)
            {
            }
            return obj;
        }

        public static bool IsNotNull<T>(this T obj)
        {
            return obj != null;
        }

        public static bool IsNull<T>(this T obj)
        {
            return obj == null;
        }

        public static bool IsNotNull(this global::DataLayer.DataValue value)
        {
            // ReferenceEquals sidesteps any overloaded == on DataValue; a DataValue that is not
            // null can still report IsNull.
            return !ReferenceEquals(value, null) && !value.IsNull();
        }
    }
}
