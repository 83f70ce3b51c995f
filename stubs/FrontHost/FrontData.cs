/*
 * Stand-in for the front's catalog and orders: the data file front.xml of a data folder, read with
 * XmlSerializer. The classes implement the front API's data interfaces for the plug-in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;

namespace FrontHost
{
	[XmlRoot("Front")]
	public sealed class FrontData : IRestaurant, IUser
	{
		[XmlAttribute] public string Cashier;
		public Currency Currency;
		public CashRegister CashRegister;
		public CafeSession CafeSession;
		[XmlArrayItem("OrderType")] public List<OrderType> OrderTypes;
		[XmlArrayItem("PaymentType")] public List<PaymentType> PaymentTypes;
		[XmlArrayItem("TaxCategory")] public List<TaxCategory> TaxCategories;
		[XmlArrayItem("Order")] public List<Order> Orders;
		[XmlArrayItem("Order")] public List<Order> PastOrders;

		ICurrency IRestaurant.Currency => Currency;
		string IUser.Name => Cashier;

		public static FrontData Load(string path)
		{
			FrontData data;
			using (var stream = File.OpenRead(path))
				data = (FrontData) new XmlSerializer(typeof(FrontData)).Deserialize(stream);
			foreach (var order in data.Orders.Concat(data.PastOrders))
			{
				order.Type = data.OrderTypes.FirstOrDefault(type => type.Name == order.OrderType);
				foreach (var payment in order.Payments)
					payment.Type = data.FindPaymentType(payment.TypeName);
			}
			return data;
		}

		public PaymentType FindPaymentType(string name)
		{
			return PaymentTypes.FirstOrDefault(type => string.Equals(type.Name, name, StringComparison.OrdinalIgnoreCase));
		}
	}

	public sealed class Currency : ICurrency
	{
		[XmlAttribute] public int DecimalDigits;
		[XmlAttribute] public decimal MinimumDenomination { get; set; }

		public NumberFormatInfo FormatInfo => new NumberFormatInfo { CurrencyDecimalDigits = DecimalDigits };
	}

	public sealed class CashRegister : ICashRegisterInfo
	{
		[XmlAttribute] public Guid Id { get; set; }
		[XmlAttribute] public bool IsVirtual { get; set; }
		[XmlAttribute] public bool EmulateDayShift { get; set; }
		[XmlAttribute("VirtualChequePrinterId")] public Guid VirtualChequePrinter;

		Guid? ICashRegisterInfo.VirtualChequePrinterId => VirtualChequePrinter == Guid.Empty ? (Guid?) null : VirtualChequePrinter;
	}

	/// <summary>The virtual cheque printer of the cash register.</summary>
	public sealed class ChequePrinter : IPrintingDeviceInfo
	{
	}

	public sealed class CafeSession : ICafeSession
	{
		[XmlAttribute] public DateTime OpenTime { get; set; }
	}

	public sealed class OrderType : IOrderType
	{
		[XmlAttribute] public Guid Id { get; set; }
		[XmlAttribute] public string Name { get; set; }
	}

	public sealed class PaymentType : IPaymentType
	{
		[XmlAttribute] public Guid Id { get; set; }
		[XmlAttribute] public string Name { get; set; }
		[XmlAttribute] public PaymentTypeKind Kind { get; set; }
		[XmlAttribute] public bool OpenCashDrawerOnPay { get; set; }
		/// <summary>Key of the payment system that this type is bound to, if any.</summary>
		[XmlAttribute] public string PaymentSystemKey;
	}

	public sealed class TaxCategory : ITaxCategory
	{
		[XmlAttribute] public Guid Id { get; set; }
		[XmlAttribute] public string Name { get; set; }
		[XmlAttribute] public decimal VatPercent { get; set; }
	}

	public sealed class Order : IOrder
	{
		[XmlAttribute] public Guid Id { get; set; }
		[XmlAttribute] public int Number;
		[XmlAttribute] public int Table;
		[XmlAttribute] public string OrderType;
		[XmlAttribute] public DateTime OpenTime { get; set; }
		[XmlElement("Item")] public List<OrderItem> Items = new List<OrderItem>();
		[XmlElement("Payment")] public List<Payment> Payments = new List<Payment>();
		[XmlElement("CardTransaction")] public List<GalvotoCardTransaction> CardTransactions = new List<GalvotoCardTransaction>();

		[XmlIgnore] public OrderType Type;
		[XmlIgnore] public DateTime? CloseTime { get; set; }

		IOrderType IOrder.OrderType => Type;
		IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;

		public decimal Sum => Items.Sum(item => item.Sum);
	}

	public sealed class OrderItem
	{
		[XmlAttribute] public string Name;
		[XmlAttribute] public string Code;
		[XmlAttribute] public decimal Price;
		[XmlAttribute] public decimal Amount;
		[XmlAttribute] public int Section;
		[XmlAttribute] public decimal Vat;
		[XmlAttribute] public bool IsTaxable = true;
		/// <summary>Discount and increase of this item, in percent of price times amount.</summary>
		[XmlAttribute] public decimal Discount;
		[XmlAttribute] public decimal Increase;

		public decimal DiscountSum => Math.Round(Price * Amount * Discount / 100, 2, MidpointRounding.AwayFromZero);
		public decimal IncreaseSum => Math.Round(Price * Amount * Increase / 100, 2, MidpointRounding.AwayFromZero);
		public decimal Sum => Price * Amount - DiscountSum + IncreaseSum;
	}

	public sealed class Payment : IPaymentItem
	{
		[XmlAttribute("Type")] public string TypeName;
		[XmlAttribute] public decimal Sum { get; set; }
		/// <summary>What the payment system stored for this payment.</summary>
		[XmlAttribute] public string CustomData;

		[XmlIgnore] public PaymentType Type;

		IPaymentType IPaymentItem.Type => Type;
		bool IPaymentItem.IsPrepay => false;
		object IPaymentItem.AdditionalData => CustomData == null ? null : new ExternalPaymentItemAdditionalData { CustomData = CustomData };
	}
}
