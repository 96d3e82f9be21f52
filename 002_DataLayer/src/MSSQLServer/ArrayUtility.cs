/*
 * Gives copy-on-write helpers for plain arrays. Insert, Append and Remove each allocate a new
 * array one element longer or shorter, copy the untouched runs around the index with Array.Copy,
 * and return the new array without changing the input.
 */
using System;

namespace MSSQLServer
{
    public static class ArrayUtility
    {
        public static bool IsNullOrEmpty<T>(T[] list)
        {
            return list == null || list.Length == 0;
        }

        /// <summary>
        /// idx may run from 0 to list.Length. For example, inserting x at 1 into [a,b] copies a
        /// into slot 0 and b into slot 2, then stores x in slot 1.
        /// </summary>
        public static T[] Insert<T>(T[] list, int idx, T value)
        {
            var ret = new T[list.Length + 1];
            if (idx > 0)
            {
                Array.Copy(list, 0, ret, 0, idx);
            }
            if (list.Length - idx > 0)
            {
                Array.Copy(list, idx, ret, idx + 1, list.Length - idx);
            }
            ret[idx] = value;
            return ret;
        }

        public static T[] Append<T>(T[] list, T value)
        {
            var retList = new T[list.Length + 1];
            Array.Copy(list, 0, retList, 0, list.Length);
            retList[list.Length] = value;
            return retList;
        }

        /// <summary>
        /// For example, removing index 1 from [a,b,c] copies a, then copies c into slot 1, giving
        /// [a,c].
        /// </summary>
        public static T[] Remove<T>(T[] list, int idx)
        {
            var ret = new T[list.Length - 1];
            if (idx > 0)
            {
                Array.Copy(list, 0, ret, 0, idx);
            }
            if (list.Length - idx > 0)
            {
                Array.Copy(list, idx + 1, ret, idx, list.Length - idx - 1);
            }
            return ret;
        }
    }
}
