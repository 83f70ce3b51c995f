/*
 * Adds an order helper that returns only the payments that are not prepayments.
 */
namespace Brarovo.Front.Api.Galvoto
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Brarovo.Front.Api.Data.Organization;
	using Brarovo.Front.Api.Data.Orders;
	using Brarovo.Front.Api.Data.Payments;
	using Brarovo.Front.Api.UI;

	/// <summary>
	/// GALVOTO extensions
	/// </summary>
	internal static class GalvotoExtensions
	{
		/// <summary>
		/// Gets payment items from specified order
		/// </summary>
		/// <param name="order">Order</param>
		/// <returns>Payment items</returns>
		public static IEnumerable<IPaymentItem> GetPaymentItems(this IOrder order)
		{
			// The order is checked and order.Payments is read at call time, but the prepay filter
			// runs only when the result is enumerated.
			if (order == null) throw new ArgumentNullException(nameof(order));

			//show only payments that are not prepay
			return order.Payments.Where(p => !p.IsPrepay);
		}
	}
}
