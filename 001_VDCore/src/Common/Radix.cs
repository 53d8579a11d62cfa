using System;

namespace VD.Core.Common
{
	/// <summary>
	/// Writes and reads whole numbers in a base from 2 to 36, with the digits 0-9 and a-z.
	/// </summary>
	public static class Radix
	{
		private const string DIGITS = "0123456789abcdefghijklmnopqrstuvwxyz";

		/// <summary>
		/// For example 255 in base 16 gives "ff" and -10 in base 2 gives "-1010".
		/// </summary>
		public static string Encode(long value, int radix)
		{
			if (radix < 2 || radix > DIGITS.Length)
				throw new ArgumentOutOfRangeException("radix");
			if (value == 0)
				return "0";
			string result = string.Empty;
			// Digits are taken from the magnitude as a negative number, so long.MinValue works too.
			long rest = value > 0 ? -value : value;
			while (rest != 0)
			{
				result = DIGITS[(int)-(rest % radix)] + result;
				rest /= radix;
			}
			return value < 0 ? "-" + result : result;
		}

		/// <summary>
		/// Reads the text case-insensitively, with an optional leading '-'. False, with value 0,
		/// for empty text, a digit outside the base or an overflow.
		/// </summary>
		public static bool Decode(string text, int radix, out long value)
		{
			value = 0;
			if (radix < 2 || radix > DIGITS.Length || string.IsNullOrEmpty(text))
				return false;
			bool negative = text[0] == '-';
			if (negative && text.Length == 1)
				return false;
			long result = 0;
			try
			{
				for (int i = negative ? 1 : 0; i < text.Length; i++)
				{
					int digit = DIGITS.IndexOf(char.ToLowerInvariant(text[i]));
					if (digit < 0 || digit >= radix)
						return false;
					result = checked(result * radix + digit);
				}
			}
			catch (OverflowException)
			{
				return false;
			}
			value = negative ? -result : result;
			return true;
		}
	}
}
