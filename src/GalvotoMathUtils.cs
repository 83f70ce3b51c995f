using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.Galvoto
{
	internal static class GalvotoMathUtils
	{
		public static decimal[] DistributeUniformlyRound2(decimal[] sums, decimal expectedSum)
		{
			return sums.DistributeUniformly(expectedSum, val => val.MoneyRound(2, 0));
		}

		private static decimal[] DistributeUniformly(this decimal[] sums, decimal expectedSum, Func<decimal, decimal> round)
		{
			if (sums.Length == 0)
				return sums;

			var concreteSum = sums.Sum();

			if (concreteSum == 0)
				return sums;

			var multiplier = expectedSum / concreteSum;
			var result = new decimal[sums.Length];

			var leftConcreteSum = 0m;
			var leftRoundedSum = 0m;
			var index = 0;
			foreach (var sum in sums.Take(sums.Length - 1))
			{
				leftConcreteSum += sum;
				var roundedSum = round(leftConcreteSum * multiplier);
				result[index++] = round(roundedSum - leftRoundedSum);
				leftRoundedSum = roundedSum;
			}
			result[sums.Length - 1] = round(expectedSum - leftRoundedSum);

			return result;
		}

		public static ConcurrentDictionary<T, decimal> DistributeUniformly<T>(this ConcurrentDictionary<T, decimal> source, decimal sum)
		{
			var keys = new List<T>();
			var values = new List<decimal>();
			source.ForEach(pair =>
			{
				keys.Add(pair.Key);
				values.Add(pair.Value);
			});
			var distributedSums = DistributeUniformly(values.ToArray(), sum, val => val.MoneyRound(2, 0));
			var result = new ConcurrentDictionary<T, decimal>();
			for (var i = 0; i < keys.Count; i++)
				result[keys[i]] = distributedSums[i];

			return result;
		}

		/// <summary>
		/// Пронумеровать страницы
		/// </summary>
		/// <param name="pagesData">Данные со страницами для печати</param>
		public static void EnumeratePageNumbers(Device.PagesData pagesData)
		{
			var pageNumber = 0;
			foreach (var pageWithCaption in pagesData.Pages)
			{
				pageWithCaption.CaptionData.Number = pageNumber++;
			}
		}

		/// <summary>
		/// Выводит оплаты наличными в конец списка
		/// </summary>
		/// <param name="source">Коллекция оплат</param>
		/// <returns>Коллекция оплат с оплатами наличными на конце</returns>
		public static IEnumerable<IPaymentItem> SortCashToEnd(this IEnumerable<IPaymentItem> source)
		{
			return source.OrderBy(paymentItem => paymentItem.Type.Kind == PaymentTypeKind.Cash).ThenBy(paymentItem => paymentItem.Sum);
		}

		/// <summary>
		/// Выводит оплаты наличными в конец списка
		/// </summary>
		/// <param name="source">Коллекция оплат</param>
		/// <returns>Коллекция оплат с оплатами наличными на конце</returns>
		public static IEnumerable<PastOrderPayment> SortCashToEnd(this IEnumerable<PastOrderPayment> source)
		{
			return source
				.OrderBy(paymentItem => paymentItem.PaymentType.Kind == PaymentTypeKind.Cash)
				.ThenBy(paymentItem => paymentItem.Sum);
		}

		/// <summary>
		/// Подсчет суммы НДС
		/// </summary>
		/// <param name="sumValue">Сумма с НДС</param>
		/// <param name="vatValue">Ставка НДС</param>
		/// <returns>Сумма НДС</returns>
		public static decimal GetSumNds(decimal sumValue, decimal vatValue)
		{
			return sumValue - (vatValue == 0 || sumValue == 0
				? sumValue
				: (sumValue / (1 + vatValue / 100)).MoneyRound(false));
		}

		/// <summary>
		/// Округляет число с точностью установленной в ресторане.
		/// payment.FormatInfo.CurrencyDecimalDigits - кол-во десятичных знаков
		/// payment.MinimumDenomination - минимальный номинал платежного средства
		/// </summary>
		/// <param name="sum">Округляемая сумма</param>
		/// <param name="midpointRoundingTowardsZero">Округлять в сторону нуля в случае баланса</param>
		/// <returns>Результат округления</returns>
		internal static decimal MoneyRound(this decimal sum, bool midpointRoundingTowardsZero = false)
		{
			var payment = PluginContext.Operations.GetHostRestaurant().Currency;
			return sum.MoneyRound(payment.FormatInfo.CurrencyDecimalDigits, payment.MinimumDenomination, midpointRoundingTowardsZero);
		}

		/// <summary>
		/// Округляет финансовое число
		/// </summary>
		/// <param name="sum">Округляемая сумма</param>
		/// <param name="decimals">Точность округления</param>
		/// <param name="minimumDenomination">Минимальный номинал платежного средства</param>
		/// <param name="midpointRoundingTowardsZero">Округлять в сторону нуля в случае баланса</param>
		/// <returns>Результат округления</returns>
		internal static decimal MoneyRound(this decimal sum, int decimals, decimal minimumDenomination, bool midpointRoundingTowardsZero = false)
		{
			if (minimumDenomination < 0)
				throw new ArgumentOutOfRangeException(nameof(minimumDenomination), minimumDenomination, @"minimumDenomination must be nonnegative");

			var val = decimals >= 0 && !midpointRoundingTowardsZero
				? Math.Round(sum, decimals, MidpointRounding.AwayFromZero)
				: Round(sum, decimals, midpointRoundingTowardsZero);

			return (minimumDenomination == 0) ? val : Round(val, minimumDenomination, midpointRoundingTowardsZero);
		}

		static decimal Round(decimal value, int decimals, bool midpointRoundingTowardsZero)
		{
			if (decimals < -28)
				throw new ArgumentOutOfRangeException(nameof(decimals), decimals, @"decimals too small");

			return Round(value, (decimal)Math.Pow(10, -decimals), midpointRoundingTowardsZero);
		}

		static decimal Round(decimal value, decimal minimumDenomination, bool midpointRoundingTowardsZero)
		{
			if (value < 0)
				return -Round(-value, minimumDenomination, midpointRoundingTowardsZero);

			var remainder = value % minimumDenomination;
			var half = minimumDenomination / 2;

			return (half > remainder || (midpointRoundingTowardsZero && half == remainder)) ? value - remainder : value - remainder + minimumDenomination;
		}

		/// <summary>
		/// Округляет денежный эквивалент до двух знаков после запятой (стандартное округления для мат. вычислений).
		/// </summary>
		/// <param name="sum">Сумма.</param>
		/// <returns>Округленная сумма.</returns>
		public static decimal Round2(this decimal sum)
		{
			return Math.Round(sum, 2, MidpointRounding.AwayFromZero);
		}

		/// <summary>
		/// Округляет денежный эквивалент до двух знаков после запятой (стандартное округления для мат. вычислений).
		/// </summary>
		/// <param name="sum">Сумма.</param>
		/// <returns>Округленная сумма.</returns>
		public static decimal Round2(this decimal? sum)
		{
			return sum.GetValueOrDefault().Round2();
		}
	}
}
