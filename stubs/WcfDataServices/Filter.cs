// Stands in for WCF Data Services' $filter parser: comparisons, and/or/not and substringof/startswith/endswith (as LIKE) as a LINQ predicate.
using System.Collections.Generic;
using System.Data.Services.Providers;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;

namespace System.Data.Services
{
	internal class Filter
	{
		private readonly string text;
		private readonly ParameterExpression it;
		private readonly ResourceType type;
		private readonly Func<ResourceProperty, Expression> property;
		private int position;
		private string peeked;

		internal Filter(string text, ParameterExpression it, ResourceType type, Func<ResourceProperty, Expression> property)
		{
			this.text = text;
			this.it = it;
			this.type = type;
			this.property = property;
		}

		internal Expression Parse()
		{
			Expression predicate = Or();
			if (Peek() != null)
				throw new DataServiceException(400, "Syntax error at position " + position + " in '" + text + "'.");
			return predicate;
		}

		// the next token: a quoted literal (also guid'..', datetime'..'), a word or number, or one of ( ) ,
		internal string Next()
		{
			string token = Peek();
			peeked = null;
			return token;
		}

		private string Peek()
		{
			if (peeked != null)
				return peeked;
			while (position < text.Length && text[position] == ' ')
				position++;
			if (position == text.Length)
				return null;
			int start = position;
			if ("(),".IndexOf(text[position]) >= 0)
				position++;
			else
			{
				while (position < text.Length && " (),".IndexOf(text[position]) < 0)
				{
					if (text[position++] != '\'')
						continue;
					while (position < text.Length && (text[position] != '\'' || (position + 1 < text.Length && text[position + 1] == '\'' && ++position > 0)))
						position++;
					if (position++ == text.Length)
						throw new DataServiceException(400, "Unterminated string literal in '" + text + "'.");
				}
			}
			return peeked = text.Substring(start, position - start);
		}

		private void Expect(string token)
		{
			if (Next() != token)
				throw new DataServiceException(400, "Expected '" + token + "' at position " + position + " in '" + text + "'.");
		}

		private Expression Or()
		{
			Expression left = And();
			while (Peek() == "or")
			{
				Next();
				left = Expression.OrElse(left, And());
			}
			return left;
		}

		private Expression And()
		{
			Expression left = Not();
			while (Peek() == "and")
			{
				Next();
				left = Expression.AndAlso(left, Not());
			}
			return left;
		}

		/// <summary>
		/// Here not binds looser than a comparison, so "not A eq B" negates the whole comparison.
		/// WCF Data Services follows the OData grammar, where not is a unary operator that binds
		/// tighter than eq.
		/// </summary>
		private Expression Not()
		{
			if (Peek() != "not")
				return Comparison();
			Next();
			return Expression.Not(Not());
		}

		/// <summary>
		/// In this stub all six comparison operators share one level and do not chain. WCF Data
		/// Services ranks gt, ge, lt and le above eq and ne, and it also parses add, sub, mul, div
		/// and mod. Here a word such as add is left unread and Parse reports a syntax error.
		/// </summary>
		private Expression Comparison()
		{
			Expression left = Primary();
			string op = Peek();
			if (op != "eq" && op != "ne" && op != "gt" && op != "ge" && op != "lt" && op != "le")
				return left;
			Next();
			Expression right = Primary();
			if (left is ConstantExpression)
				left = Expression.Constant(DataServiceRequest.ChangeTo(((ConstantExpression)left).Value, right.Type), right.Type);
			else if (right is ConstantExpression)
				right = Expression.Constant(DataServiceRequest.ChangeTo(((ConstantExpression)right).Value, left.Type), left.Type);
			// strings are ordered as the binary operators' method (the query provider keeps the method of a comparison)
			var order = left.Type == typeof(string) ? typeof(Filter).GetMethod(op, BindingFlags.NonPublic | BindingFlags.Static) : null;
			switch (op)
			{
				case "eq": return Expression.Equal(left, right);
				case "ne": return Expression.NotEqual(left, right);
				case "gt": return Expression.GreaterThan(left, right, false, order);
				case "ge": return Expression.GreaterThanOrEqual(left, right, false, order);
				case "lt": return Expression.LessThan(left, right, false, order);
				default: return Expression.LessThanOrEqual(left, right, false, order);
			}
		}

		// a string test as the query provider's SQL writer knows it: a method Like of the value (as object, the form the record
		// visitor maps a property to) and a T-SQL LIKE pattern of the literal
		private static Expression Pattern(Expression value, string before, Expression text, string after)
		{
			if (!(text is ConstantExpression literal))
				throw new DataServiceException(400, "The text a string function looks for must be a literal in '" + text + "'.");
			string pattern = before + Regex.Replace((string)literal.Value, @"[%_\[]", "[$0]") + after;
			return Expression.Call(typeof(Filter).GetMethod(nameof(Like), BindingFlags.NonPublic | BindingFlags.Static), Expression.Convert(value, typeof(object)), Expression.Constant(pattern));
		}

		private static bool Like(object value, string pattern)
			=> value is string text && Regex.IsMatch(text, "^" + Regex.Replace(pattern, @"\[(.)\]|%|_|[^%_\[]+", m => m.Groups[1].Success ? Regex.Escape(m.Groups[1].Value) : m.Value == "%" ? ".*" : m.Value == "_" ? "." : Regex.Escape(m.Value)) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		private static bool gt(string left, string right) => string.CompareOrdinal(left, right) > 0;
		private static bool ge(string left, string right) => string.CompareOrdinal(left, right) >= 0;
		private static bool lt(string left, string right) => string.CompareOrdinal(left, right) < 0;
		private static bool le(string left, string right) => string.CompareOrdinal(left, right) <= 0;

		private Expression Primary()
		{
			string token = Next() ?? throw new DataServiceException(400, "Expression expected at the end of '" + text + "'.");
			if (token == "(")
			{
				Expression inner = Or();
				Expect(")");
				return inner;
			}
			if (char.IsLetter(token[0]) && token.IndexOf('\'') < 0 && token != "null" && token != "true" && token != "false")
			{
				if (Peek() != "(")
					return property(DataServiceRequest.Resolve(type, token));
				Next();
				var arguments = new List<Expression>();
				while (Peek() != ")")
				{
					Expression argument = Or();
					arguments.Add(argument is ConstantExpression constant ? Expression.Constant(Convert.ToString(constant.Value), typeof(string)) : argument);
					if (Peek() == ",")
						Next();
				}
				Next();
				// This stub knows only these five functions, and any other name gives a 400 error.
				// WCF Data Services also parses functions such as length, indexof, substring,
				// trim, concat, year and round, as well as isof and cast.
				switch (token + "/" + arguments.Count)
				{
					case "substringof/2": return Pattern(arguments[1], "%", arguments[0], "%");
					case "startswith/2": return Pattern(arguments[0], "", arguments[1], "%");
					case "endswith/2": return Pattern(arguments[0], "%", arguments[1], "");
					case "tolower/1": return Expression.Call(arguments[0], "ToLower", null);
					case "toupper/1": return Expression.Call(arguments[0], "ToUpper", null);
					default: throw new DataServiceException(400, "Unknown function '" + token + "' with " + arguments.Count + " arguments.");
				}
			}
			object value = DataServiceRequest.Literal(token);
			return Expression.Constant(value, value?.GetType() ?? typeof(object));
		}
	}
}
