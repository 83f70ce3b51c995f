/*
 * Stand-in for the front's API: the data that the front hands to a plug-in (catalog, orders, cheque
 * tasks, documents). Only the members that the plug-in reads are here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;

namespace Brarovo.Front.Api.Data.Common
{
	public interface ICurrency
	{
		NumberFormatInfo FormatInfo { get; }
		decimal MinimumDenomination { get; }
	}
}

namespace Brarovo.Front.Api.Data.Organization
{
	public interface IRestaurant
	{
		Common.ICurrency Currency { get; }
	}

	public interface ITaxCategory
	{
		Guid Id { get; }
		string Name { get; }
		decimal VatPercent { get; }
	}

	public interface ICafeSession
	{
		DateTime OpenTime { get; }
	}

	public interface IPointOfSale
	{
	}
}

namespace Brarovo.Front.Api.Data.Payments
{
	public enum PaymentTypeKind
	{
		Cash,
		Card,
		External
	}

	public interface IPaymentType
	{
		Guid Id { get; }
		string Name { get; }
		PaymentTypeKind Kind { get; }
		bool OpenCashDrawerOnPay { get; }
	}

	public interface IPaymentItem
	{
		IPaymentType Type { get; }
		decimal Sum { get; }
		bool IsPrepay { get; }
		object AdditionalData { get; }
	}

	/// <summary>What a payment system stored on a payment through <see cref="IPaymentDataContext"/>.</summary>
	public sealed class ExternalPaymentItemAdditionalData
	{
		public string CustomData { get; set; }
	}

	public interface IPaymentDataContext
	{
		void SetCustomData(string data);
	}
}

namespace Brarovo.Front.Api.Data.Orders
{
	using Brarovo.Front.Api.Data.Payments;

	public interface IOrderType
	{
		Guid Id { get; }
		string Name { get; }
	}

	public interface IOrder
	{
		Guid Id { get; }
		IOrderType OrderType { get; }
		DateTime OpenTime { get; }
		DateTime? CloseTime { get; }
		IReadOnlyList<IPaymentItem> Payments { get; }
	}

	/// <summary>An order of a closed session, known to the server only.</summary>
	public sealed class PastOrder
	{
		public IOrderType OrderType { get; set; }
		public DateTime OpenTime { get; set; }
		public List<PastOrderPayment> Payments { get; set; } = new List<PastOrderPayment>();
		public List<GalvotoCardTransaction> CardTransactions { get; set; } = new List<GalvotoCardTransaction>();
	}

	public sealed class PastOrderPayment
	{
		public IPaymentType PaymentType { get; set; }
		public decimal Sum { get; set; }
	}

	/// <summary>A room charge that the server keeps for an order.</summary>
	public sealed class GalvotoCardTransaction
	{
		public string RoomNumber { get; set; }
		public string GuestGalvotoIdentifier { get; set; }
		public string GuestName { get; set; }
	}
}

namespace Brarovo.Front.Api.Data.Security
{
	public interface IUser
	{
		string Name { get; }
	}
}

namespace Brarovo.Front.Api.Data.Print
{
	/// <summary>A document in the front's markup.</summary>
	public sealed class Document
	{
		public XElement Markup { get; set; }

		public static explicit operator Document(XElement markup)
		{
			return new Document { Markup = markup };
		}
	}

	public interface IReceiptPrinter
	{
	}
}

namespace Brarovo.Front.Api.Data.Device
{
	public interface ICashRegisterInfo
	{
		Guid Id { get; }
		bool IsVirtual { get; }
		bool EmulateDayShift { get; }
		Guid? VirtualChequePrinterId { get; }
	}

	public interface IPrintingDeviceInfo
	{
	}
}

namespace Brarovo.Front.Api.Data.Device.Results
{
	public sealed class BeforeDoChequeActionResult
	{
		public List<Document> BeforeCheque { get; set; }
		public List<Document> AfterCheque { get; set; }
	}

	public sealed class PostResult
	{
		public bool Success { get; set; }
	}
}

namespace Brarovo.Front.Api.Data.Device.Tasks
{
	/// <summary>What the front asks a cash register to print for an order.</summary>
	public sealed class ChequeTask
	{
		public Guid OrderId { get; set; }
		public int OrderNumber { get; set; }
		public int TableNumber { get; set; }
		public string CashierName { get; set; }
		public bool IsRefund { get; set; }
		public bool PrintVat { get; set; }
		public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
		public decimal CashPayment { get; set; }
		public List<ChequeCardPayment> CardPayments { get; set; } = new List<ChequeCardPayment>();
		public decimal ResultSum { get; set; }
		public decimal DiscountSum { get; set; }
		public decimal IncreaseSum { get; set; }
		public decimal DiscountPercent { get; set; }
		public decimal IncreasePercent { get; set; }
		public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
		public Document TextBeforeCheque { get; set; }
		public Document TextAfterCheque { get; set; }
	}

	public sealed class ChequeSale
	{
		public string Name { get; set; }
		public string Code { get; set; }
		public string GuestName { get; set; }
		public int Section { get; set; }
		public decimal? Price { get; set; }
		public decimal? Amount { get; set; }
		/// <summary>Price times amount with the discounts and increases of this sale.</summary>
		public decimal? Sum { get; set; }
		public decimal? Vat { get; set; }
		public bool IsTaxable { get; set; }
		public decimal DiscountSum { get; set; }
		public decimal IncreaseSum { get; set; }
		public decimal Discount { get; set; }
		public decimal Increase { get; set; }
	}

	/// <summary>A non-cash payment of a cheque.</summary>
	public sealed class ChequeCardPayment
	{
		public decimal Sum { get; set; }
	}

	public sealed class Ffd11CorrectionTask
	{
	}
}

namespace Brarovo.Front.Api.Extensions
{
	using Brarovo.Front.Api.Data.Print;

	/// <summary>Lines that a cheque processor adds before and after the front's cheque.</summary>
	public sealed class CashRegisterChequeExtensions
	{
		public List<Document> BeforeCheque { get; set; } = new List<Document>();
		public List<Document> AfterCheque { get; set; } = new List<Document>();
		/// <summary>Set when a past order is refunded.</summary>
		public Guid? PastOrderId { get; set; }
		public int? PastOrderNumber { get; set; }
	}
}

namespace Brarovo.Front.Api.Data.View
{
	/// <summary>What an input dialog returns.</summary>
	public abstract class InputDialogResult
	{
	}

	public sealed class StringInputDialogResult : InputDialogResult
	{
		public string Result { get; set; }
	}

	public sealed class CardInputDialogResult : InputDialogResult
	{
		public string Track2 { get; set; }
	}
}
