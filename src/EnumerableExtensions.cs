/*
 * Adds LINQ-style extension methods over sequences and strings. The sequence helpers check their
 * arguments first and throw before any element is read, so a bad call fails even on an empty
 * source. After that they walk the source once and stop as soon as the result is known. The string
 * helpers can be called on a null reference, because an extension call compiles to a static call.
 */
namespace Brarovo.Front.Api.Galvoto
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Enumerable extension methods
	/// </summary>
	public static class EnumerableExtensions
	{
		/// <summary>
		/// Performs the specified action on each element in the enumerable
		/// </summary>
		/// <typeparam name="T">Enumerable element type</typeparam>
		/// <param name="source">Enumerable</param>
		/// <param name="action">Action, receives value and idx as parameters</param>
		public static void ForEach<T>(this IEnumerable<T> source, Action<T, int> action)
		{
			// Both arguments are checked before enumeration starts, so a null action fails even
			// when the source is empty.
			if (source == null) throw new ArgumentNullException(nameof(source));
			if (action == null) throw new ArgumentNullException(nameof(action));

			// The index counts elements as the foreach visits them, starting at 0. For a sequence
			// a, b, c the action receives (a,0), (b,1), (c,2).
			var idx = 0;
			foreach (var item in source)
			{
				action(item, idx++);
			}
		}

		/// <summary>
		/// Returns an element of the sequence that satisfies a specified condition or a default value if elements of the sequence were not found
		/// </summary>
		/// <typeparam name="TSource">Type of the source sequence elements</typeparam>
		/// <typeparam name="TResult">Type of the result value</typeparam>
		/// <param name="source">Source sequence</param>
		/// <param name="predicate">Element selection condition</param>
		/// <param name="resultSelector">Element processing function</param>
		/// <returns>The first element of the sequence that satisfies a condition or a default value if elements of the sequence were not found</returns>
		public static TResult FirstOrDefault<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, bool> predicate, Func<TSource, TResult> resultSelector)
		{
			if (source == null) throw new ArgumentNullException(nameof(source));
			if (predicate == null) throw new ArgumentNullException(nameof(predicate));
			if (resultSelector == null) throw new ArgumentNullException(nameof(resultSelector));

			// Stops at the first match, so later elements are never tested and the selector runs
			// at most once.
			foreach (var item in source)
			{
				if (predicate(item))
					return resultSelector(item);
			}

			// No match, or an empty source, yields default(TResult): null for reference types and
			// 0 for numbers. A found element that the selector maps to that same value therefore
			// looks the same as a miss.
			return default(TResult);
		}

		/// <summary>
		/// Returns specified range from the sequence
		/// </summary>
		/// <param name="source">Source sequence</param>
		/// <param name="index">Range start position</param>
		/// <param name="count">Range size</param>
		/// <returns>Range from the sequence</returns>
		public static List<T> GetRange<T>(this IEnumerable<T> source, int index, int count)
		{
			if (source == null) throw new ArgumentNullException(nameof(source));
			// Only negative values are rejected. An index or count that runs past the end is
			// allowed.
			if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
			if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));

			// Skip and Take clamp to the sequence length. With 5 items, index 3 and count 10 give
			// the items at 3 and 4, and index 7 gives an empty list. On a List<T> variable the
			// instance method GetRange is chosen over this extension, and it throws on such ranges
			// instead.
			return source.Skip(index).Take(count).ToList();
		}

		/// <summary>
		/// Concatenates the elements of a sequence, using the specified separator between each element
		/// </summary>
		/// <param name="source">Source sequence</param>
		/// <param name="separator">Value to be used as the delimiter</param>
		/// <returns>A concatenation of the strings in the source sequence delimited by the specified separator</returns>
		public static string Join(this IEnumerable<string> source, string separator)
		{
			if (source == null) throw new ArgumentNullException(nameof(source));
			if (separator == null) throw new ArgumentNullException(nameof(separator));

			// string.Join writes null elements as empty strings and returns an empty string for an
			// empty sequence.
			return string.Join(separator, source);
		}

		/// <summary>
		/// Indicates whether a specified string is null or an Empty string
		/// </summary>
		/// <param name="value">string value</param>
		/// <returns>true if the value parameter is null or an empty string (""); otherwise, false</returns>
		public static bool IsNullOrEmpty(this string value)
		{
			// Works on a null receiver and returns true for it.
			return string.IsNullOrEmpty(value);
		}

		/// <summary>
		/// Indicates whether a specified string is an Empty string
		/// </summary>
		/// <param name="value">string value</param>
		/// <returns>true if the value parameter is an empty string (""); otherwise, false</returns>
		public static bool IsEmpty(this string value)
		{
			// Unlike IsNullOrEmpty, null gives false here: only a non-null string of length 0
			// gives true.
			return value != null && value.Length == 0;
		}
	}
}
