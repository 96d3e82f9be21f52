/*
 * Keeps an iteration counter and an optional stored value for each (table key, field name) pair in
 * a concurrent dictionary. ExceedsMaxIterations raises a pair's counter and reports once it passes
 * 10. SetValue records a value, and EQ compares a candidate against it. The static helpers accept
 * a null instance and read counters and values without changing them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DataLayer
{
    public class ExpressionEvals
    {
        const int MAXITERATIONS = 10;

        /// <summary>
        /// KeyValuePair is a struct, so two keys built from equal strings find the same entry.
        /// </summary>
        private ConcurrentDictionary<KeyValuePair<string, string>, EvalState> _evals = new ConcurrentDictionary<KeyValuePair<string, string>, EvalState>();

        public ExpressionEvals(string tableKey, string fieldName)
        {
            // The constructor's pair starts with a counter of zero and no value.
            _evals.TryAdd(new KeyValuePair<string, string>(tableKey, fieldName), new EvalState());
        }

        /// <summary>
        /// A pair's first call only registers it and returns false. Each later call increments
        /// atomically. For a new pair, calls 2 to 11 bring the counter to 10 and return false, and
        /// call 12 reaches 11 and returns true.
        /// </summary>
        public bool ExceedsMaxIterations(string tableKey, string fieldName)
        {
            var key = new KeyValuePair<string, string>(tableKey, fieldName);
            EvalState result = new EvalState();
            if (_evals.TryAdd(key, result))
            {
                return MAXITERATIONS < result.Iterations;
            }
            result = _evals[key];
            // Interlocked works on the shared EvalState instance, so concurrent callers each see a
            // distinct count.
            return MAXITERATIONS < Interlocked.Increment(ref result.Iterations);
        }

        public bool EQ(string tableKey, string fieldName, object value)
        {
            EvalState result;
            // A pair that is missing, or present without a value, never matches, even when value
            // is null.
            if (_evals.TryGetValue(new KeyValuePair<string, string>(tableKey, fieldName), out result) && result.HasValue)
            {
                // A stored null matches only a null candidate, so Equals is never called on null.
                return result.Value == null ? value == null : result.Value.Equals(value);
            }
            return false;
        }

        public void SetValue(string tableKey, string fieldName, object value)
        {
            // An existing entry is changed in place, which keeps its iteration count.
            _evals.AddOrUpdate(new KeyValuePair<string, string>(tableKey, fieldName), new EvalState(value), (k, e) =>
            {
                e.Value = value;
                return e;
            });
        }

        /// <summary>
        /// Returns 0 when evals is null or the pair is unknown.
        /// </summary>
        public static int Iterations(ExpressionEvals evals, string tableKey, string fieldName)
        {
            var result = 0;
            if (evals != null)
            {
                EvalState ie;
                if (evals._evals.TryGetValue(new KeyValuePair<string, string>(tableKey, fieldName), out ie))
                {
                    result = ie.Iterations;
                }
            }

            return result;
        }

        public static string ToString(ExpressionEvals evals)
        {
            if (evals == null)
            {
                return string.Empty;
            }
            return string.Join(",", (from e in evals._evals
                                     select $"{e.Key.Key}|{e.Key.Value}[{e.Value.Iterations}]={(e.Value.HasValue ? e.Value.Value : "<<Value not set>>")}").ToArray());
        }

        public static void Trace(ExpressionEvals evals, string formatString, params string[] args)
        {
            if (evals == null)
            {
                return;
            }
            Iterations(evals, args[0], args[1]);
        }

        private static void Trace(ExpressionEvals evals, string tableKey, string fieldName, int iterations)
        {
            Trace(evals, $"{{0}}.{{1}}, iteration={{2}}", tableKey, fieldName, iterations.ToString());
        }

        private static string Indent(int iterations)
        {
            return "".PadLeft(iterations, ' ');
        }

        /// <summary>
        /// Value can hold null and still count as set, which keeps "set to null" apart from "never
        /// set".
        /// </summary>
        private class EvalState
        {
            public bool HasValue { get; private set;}

            private object m_Value;
            public object Value
            {
                get => !HasValue
                    ? throw new Exception(S._S("Value not set."))
                    : m_Value;

                set
                {
                    m_Value = value;
                    HasValue = true;
                }
            }

            /// <summary>
            /// This is a public field, not a property, so Interlocked.Increment can take it by ref.
            /// </summary>
            public int Iterations;

            public EvalState()
            {
                this.m_Value = null;
                this.Iterations = 0;
                this.HasValue = false;
            }

            public EvalState(object value)
            {
                this.m_Value = value;
                this.Iterations = 0;
                this.HasValue = true;
            }
        }
    }
}
