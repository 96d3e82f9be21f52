/*
 * A decimal amount tagged with an optional currency code, with comparison, equality, parsing and
 * arithmetic that refuse to mix two different non-empty codes. Codes match ignoring case. A null
 * or empty code acts as a wildcard when comparing or combining, and the result then takes the
 * non-empty code. Parsing and printing default to the invariant culture, so a value whose code is
 * empty or three letters prints in a form TryParse reads back.
 */
using System;
using System.Globalization;

namespace MetaDataDefinition.Revisions.R1
{
	[Serializable]
	public class Currency : IComparable, IComparable<Currency>, IEquatable<Currency>
	{
		public Currency()
		{
		}

		public Currency(decimal value, string code)
		{
			Value = value;
			Code = code;
		}

		public decimal Value { get; set; }
		public string Code { get; set; }

		/// <summary>
		/// A null other counts as smaller (returns 1). Once the codes agree, only values are
		/// compared: 5 USD against 3 usd gives 1, and so does 5 USD against 3 with no code.
		/// </summary>
		public int CompareTo(Currency other)
		{
			if (ReferenceEquals(other, null))
				return 1;
			if (!string.IsNullOrEmpty(Code) && !string.IsNullOrEmpty(other.Code) && !string.Equals(Code, other.Code, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException("Cannot compare currency values with different currency codes.");
			return Value.CompareTo(other.Value);
		}

		/// <summary>
		/// A non-Currency argument is converted to decimal with the invariant culture and compared
		/// by value alone, so this instance's code plays no part.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (obj == null)
				return 1;
			if (obj is Currency other)
				return CompareTo(other);
			return Value.CompareTo(Convert.ToDecimal(obj, CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Null and empty codes count as equal, and decimal equality ignores trailing zeros, so 1.0
		/// with no code equals 1.00 with an empty code.
		/// </summary>
		public bool Equals(Currency other)
		{
			return !ReferenceEquals(other, null) && Value == other.Value && string.Equals(Code ?? string.Empty, other.Code ?? string.Empty, StringComparison.OrdinalIgnoreCase);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as Currency);
		}

		public override int GetHashCode()
		{
			return Value.GetHashCode() ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Code ?? string.Empty);
		}

		public static bool TryParse(string text, out Currency currency)
		{
			currency = null;
			return TryParse(text, ref currency, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Tokens split on spaces and tabs may come in either order. The first token that parses as
		/// a number becomes the amount, and a three-letter token becomes the upper-cased code. Any
		/// other or further token fails: '12.5 usd' and 'USD 12.5' both give 12.5 USD, while '10
		/// 20' and '5 US' give false. On false the ref argument keeps its old value.
		/// </summary>
		public static bool TryParse(string text, ref Currency currency, IFormatProvider provider = null)
		{
			if (string.IsNullOrWhiteSpace(text))
				return false;

			decimal? amount = null;
			string code = null;
			foreach (var part in text.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (!amount.HasValue && decimal.TryParse(part, NumberStyles.Number, provider ?? CultureInfo.InvariantCulture, out var value))
					amount = value;
				else if (code == null && part.Length == 3 && char.IsLetter(part[0]) && char.IsLetter(part[1]) && char.IsLetter(part[2]))
					code = part.ToUpperInvariant();
				else
					return false;
			}

			// A code alone, such as 'USD', has no amount and fails; an amount with no code
			// succeeds with a null Code.
			if (!amount.HasValue)
				return false;
			currency = new Currency(amount.Value, code);
			return true;
		}

		/// <summary>
		/// Picks the result code for binary arithmetic. An empty left code yields the right's code,
		/// which may also be empty. A matching or empty right code yields the left's spelling, so 5
		/// usd + 3 USD gives 8 usd. Two different non-empty codes throw.
		/// </summary>
		static string CommonCode(Currency left, Currency right)
		{
			if (string.IsNullOrEmpty(left.Code))
				return right.Code;
			if (string.IsNullOrEmpty(right.Code) || string.Equals(left.Code, right.Code, StringComparison.OrdinalIgnoreCase))
				return left.Code;
			throw new InvalidOperationException("Cannot combine currency values with different currency codes.");
		}

		public static Currency operator +(Currency left, Currency right) => new Currency(left.Value + right.Value, CommonCode(left, right));
		public static Currency operator -(Currency left, Currency right) => new Currency(left.Value - right.Value, CommonCode(left, right));
		public static Currency operator -(Currency value) => new Currency(-value.Value, value.Code);
		public static Currency operator *(Currency left, Currency right) => new Currency(left.Value * right.Value, CommonCode(left, right));
		public static Currency operator /(Currency left, Currency right) => new Currency(left.Value / right.Value, CommonCode(left, right));
		public static Currency operator %(Currency left, Currency right) => new Currency(left.Value % right.Value, CommonCode(left, right));
		/// <summary>
		/// With a plain decimal operand the Currency operand's code passes through unchanged.
		/// </summary>
		public static Currency operator *(Currency left, decimal right) => new Currency(left.Value * right, left.Code);
		public static Currency operator /(Currency left, decimal right) => new Currency(left.Value / right, left.Code);
		public static Currency operator %(Currency left, decimal right) => new Currency(left.Value % right, left.Code);
		public static Currency operator *(decimal left, Currency right) => new Currency(left * right.Value, right.Code);
		public static Currency operator /(decimal left, Currency right) => new Currency(left / right.Value, right.Code);
		public static Currency operator %(decimal left, Currency right) => new Currency(left % right.Value, right.Code);

		public static bool operator ==(Currency left, Currency right) => ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
		public static bool operator !=(Currency left, Currency right) => !(left == right);
		/// <summary>
		/// Ordering goes through CompareTo, so two different non-empty codes throw
		/// InvalidOperationException instead of yielding false.
		/// </summary>
		public static bool operator >(Currency left, Currency right) => left.CompareTo(right) > 0;
		public static bool operator >=(Currency left, Currency right) => left.CompareTo(right) >= 0;
		public static bool operator <(Currency left, Currency right) => left.CompareTo(right) < 0;
		public static bool operator <=(Currency left, Currency right) => left.CompareTo(right) <= 0;

		public override string ToString()
		{
			var amount = Value.ToString(CultureInfo.InvariantCulture);
			return string.IsNullOrEmpty(Code) ? amount : amount + " " + Code;
		}
	}
}
