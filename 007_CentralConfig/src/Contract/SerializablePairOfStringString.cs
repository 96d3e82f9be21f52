/*
 * Generic key-value pair with open type parameters; the parameterless constructor leaves Key and
 * Value at their defaults.
 */
using System;

namespace CentralConfig.Contract
{
	[Serializable]
	public class SerializablePairOfStringString<TKey, TValue>
	{
		public SerializablePairOfStringString()
		{
		}

		public SerializablePairOfStringString(TKey key, TValue value)
		{
			Key = key;
			Value = value;
		}

		public TKey Key { get; set; }

		public TValue Value { get; set; }
	}
}
