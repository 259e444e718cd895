/*
 * Evaluates Inspector arithmetic text with a recursive-descent parser whose levels call each other
 * in precedence order: expression handles + and -, term handles * and /, unary handles leading
 * signs, and primary handles a parenthesised expression or a number. All levels share one parser
 * position, which Match and SkipWhitespace move forward. Any level returning false makes the whole
 * parse fail. TryEvaluateInteger runs the same evaluation, then accepts only results close to a
 * whole number that fits in an int.
 */
using System.Globalization;

namespace Telsaren.Studio.Services;

/// <summary>
/// Evaluates the intentionally small arithmetic grammar accepted by the
/// Inspector.
/// </summary>
internal static class InspectorNumericExpressionEvaluator
{
	/// <summary>
	/// Relative tolerance used by TryEvaluateInteger: 3.0000000001 differs from 3 by 1e-10 and is
	/// accepted, while 2.5 differs from its rounded value by 0.5 and is rejected.
	/// </summary>
	private const double IntegerTolerance = 0.000000001;

	/// <summary>
	/// Evaluates a finite arithmetic expression without variables or function
	/// calls. The grammar covers numbers, parentheses, unary signs, and the four
	/// basic operators; invalid input returns false.
	/// </summary>
	public static bool TryEvaluate(string? text, out double value)
	{
		value = 0;
		var parser = new Parser(text ?? "");
		return parser.TryParse(out value) && double.IsFinite(value);
	}

	/// <summary>
	/// Evaluates an integer-only property expression after rejecting non-finite,
	/// fractional, and out-of-range arithmetic results.
	/// </summary>
	public static bool TryEvaluateInteger(string? text, out int value)
	{
		value = 0;
		if (!TryEvaluate(text, out var evaluated)) return false;

		var rounded = Math.Round(evaluated);
		// The allowed gap grows with the magnitude, so for results at or below 1 in size it is a
		// flat 1e-9, and for 1e6 it is 1e-3.
		if (Math.Abs(evaluated - rounded) > IntegerTolerance * Math.Max(1.0, Math.Abs(evaluated)))
			return false;
		// The range is checked before the cast because casting an out-of-range double to int gives
		// no usable value.
		if (rounded < int.MinValue || rounded > int.MaxValue)
			return false;

		value = (int)rounded;
		return true;
	}

	/// <summary>
	/// One parser per call, so _position always starts at 0.
	/// </summary>
	private sealed class Parser(string text)
	{
		private readonly string _text = text;
		private int _position;

		public bool TryParse(out double value)
		{
			value = 0;
			SkipWhitespace();
			// Empty or whitespace-only text is rejected here rather than parsed as zero.
			if (IsAtEnd) return false;
			if (!TryParseExpression(out value)) return false;
			SkipWhitespace();
			// Leftover text such as the second number in "2 3" makes the parse fail.
			return IsAtEnd && double.IsFinite(value);
		}

		private bool TryParseExpression(out double value)
		{
			// The loop folds from the left, so "8-3-2" gives (8-3)-2 = 3.
			if (!TryParseTerm(out value)) return false;
			while (true)
			{
				SkipWhitespace();
				if (Match('+'))
				{
					if (!TryParseTerm(out var right)) return false;
					value += right;
					continue;
				}
				if (Match('-'))
				{
					if (!TryParseTerm(out var right)) return false;
					value -= right;
					continue;
				}
				return double.IsFinite(value);
			}
		}

		private bool TryParseTerm(out double value)
		{
			if (!TryParseUnary(out value)) return false;
			while (true)
			{
				SkipWhitespace();
				if (Match('*'))
				{
					if (!TryParseUnary(out var right)) return false;
					value *= right;
					continue;
				}
				if (Match('/'))
				{
					// A zero divisor is rejected instead of yielding infinity, so "1/0" and
					// "1/(2-2)" both fail.
					if (!TryParseUnary(out var right) || right == 0) return false;
					value /= right;
					continue;
				}
				return double.IsFinite(value);
			}
		}

		/// <summary>
		/// Signs recurse, so "--5" gives 5 and "-+2" gives -2; unary binds tighter than * and /.
		/// </summary>
		private bool TryParseUnary(out double value)
		{
			SkipWhitespace();
			if (Match('+'))
				return TryParseUnary(out value);
			if (Match('-'))
			{
				if (!TryParseUnary(out value)) return false;
				value = -value;
				return double.IsFinite(value);
			}
			return TryParsePrimary(out value);
		}

		private bool TryParsePrimary(out double value)
		{
			SkipWhitespace();
			if (Match('('))
			{
				if (!TryParseExpression(out value)) return false;
				SkipWhitespace();
				return Match(')');
			}
			return TryParseNumber(out value);
		}

		/// <summary>
		/// Accepts forms like "12", "1.5" and ".5"; a lone "." has no digits and fails, and signs
		/// are left to TryParseUnary.
		/// </summary>
		private bool TryParseNumber(out double value)
		{
			value = 0;
			var start = _position;
			var hasDigits = false;

			while (!IsAtEnd && char.IsDigit(Current))
			{
				_position++;
				hasDigits = true;
			}
			if (!IsAtEnd && Current == '.')
			{
				_position++;
				while (!IsAtEnd && char.IsDigit(Current))
				{
					_position++;
					hasDigits = true;
				}
			}
			if (!hasDigits) return false;

			if (!IsAtEnd && (Current == 'e' || Current == 'E'))
			{
				var exponentStart = _position;
				_position++;
				if (!IsAtEnd && (Current == '+' || Current == '-'))
					_position++;
				var digitsStart = _position;
				while (!IsAtEnd && char.IsDigit(Current))
					_position++;
				// An exponent marker with no digits, as in "2e" or "2e+", fails the number and so
				// the whole expression.
				if (_position == digitsStart)
				{
					_position = exponentStart;
					return false;
				}
			}

			// InvariantCulture keeps '.' as the decimal separator whatever the user's locale, and
			// IsFinite rejects values too large for a double, such as "1e400".
			return double.TryParse(
				_text[start.._position],
				NumberStyles.Float,
				CultureInfo.InvariantCulture,
				out value)
				&& double.IsFinite(value);
		}

		private char Current => _text[_position];
		private bool IsAtEnd => _position >= _text.Length;

		private bool Match(char expected)
		{
			if (IsAtEnd || Current != expected) return false;
			_position++;
			return true;
		}

		private void SkipWhitespace()
		{
			while (!IsAtEnd && char.IsWhiteSpace(Current))
				_position++;
		}
	}
}
