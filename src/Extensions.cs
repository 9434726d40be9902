/*
 * Extension helpers: they turn default numbers and empty strings into null, add to a list only
 * when a condition holds, and enumerate items. They also split a string into its leading text and
 * a run of trailing ASCII digits, which GetTrailingDigits counts from the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Maui.Controls;

namespace MireVel
{
    public static class _double
    {
        /// <summary>
        /// Zero, including negative zero, becomes null; any other value is returned unchanged.
        /// </summary>
        public static double? DyToNull(this double d)
        {
            return (d == default ? (double?)null : d);
        }
    }

    public static class _int
    {
        public static int? DyToNull(this int i)
        {
            return (i == default ? (int?)null : i);
        }
    }

    public static class _List
    {
        public static void DyAddIf<TItem>(this List<TItem> items, bool condition, TItem item)
        {
            if (condition)
            {
                items.Add(item);
            }
        }
    }

    public static class _IEnumerable
    {
        public static void ForEach<TItem>(this IEnumerable<TItem> items, Action<TItem> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }

        /// <summary>
        /// Not an extension method; it compares with object.Equals, so null items match a null
        /// search, and it returns the first matching position or -1.
        /// </summary>
        public static int IndexOf<TItem>(IEnumerable<TItem> items, TItem item)
        {
            var i = 0;
            foreach (var a in items)
            {
                if (Equals(a, item))
                {
                    return i;
                }

                i++;
            }

            return -1;
        }
    }

    public static class _string
    {
        /// <summary>
        /// A null s is not empty, so it yields true only when t is also null.
        /// </summary>
        public static bool DyIsEmptyOrEquals(this string s, string t)
        {
            return ((s == string.Empty) || (s == t));
        }

        public static bool DyIsEmptyOrMatches(this string s, BindableProperty p)
        {
            return ((s == string.Empty) || (s == p.PropertyName));
        }

        public static string DyToNull(this string s)
        {
            return (s?.Length > 0 ? s : null);
        }

        /// <summary>
        /// For "abc123" this returns "abc"; a string of only digits gives an empty string.
        /// </summary>
        public static string DyLeadingString(this string s)
        {
            return s?.Substring(
                0,
                s.Length - GetTrailingDigits(s));
        }

        public static string DyTrailingString(this string s)
        {
            if (s == null)
            {
                return null;
            }

            var numDigits = GetTrailingDigits(s);
            return s.Substring(s.Length - numDigits, numDigits);
        }

        /// <summary>
        /// For "run007" this returns 7; a string with no trailing digits returns null.
        /// </summary>
        public static long? DyTrailingValue(this string s)
        {
            if (s == null)
            {
                return null;
            }

            var digits = new List<char>();
            if (GetTrailingDigits(s, digits) > 0)
            {
                return long.Parse(new string(digits.ToArray()));
            }

            return null;
        }

        private static int GetTrailingDigits(string s, List<char> digits = null)
        {
            var result = 0;
            // Floor(log10(long.MaxValue)) is 18, so at most 18 digits are taken and the parsed
            // value always fits a long; further digits to the left stay in the leading part.
            var maxDigits = (long)Math.Floor(Math.Log10(long.MaxValue));
            foreach (var c in s.ToCharArray().Reverse())
            {
                // Only ASCII digits, the ones long.Parse reads.
                if (!char.IsAsciiDigit(c))
                {
                    break;
                }

                if (result == maxDigits) // just stop
                {
                    break;
                }

                // Characters are read from the end, so inserting at the front keeps the digits in
                // their original order.
                digits?.Insert(0, c);
                result++;
            }

            return result;
        }
    }
}
