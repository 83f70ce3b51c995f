/*
 * Holds one payment-type mapping in the config file. It ties a catalog payment type, matched by
 * Guid, to a Number, PMS and non-fiscal flags, a copy count, and a per-order-type list saying
 * whether to send to fiscal. That list is written as an OrderTypes element holding SendToFiscal
 * items. GalvotoConfig creates new entries with the full constructor and then assigns the list,
 * and on each load it refreshes names and raises copy counts below 1 to 1.
 */
namespace Brarovo.Front.Api.Galvoto
{
	using System;
	using System.Collections.Generic;
	using System.Xml.Serialization;

	/// <summary>
	/// Payment type info
	/// </summary>
	[XmlRoot("PaymentTypeInfo")]
	public sealed class PaymentTypeInfo
	{
		/// <summary>
		/// braratro's payment type Id
		/// </summary>
		[XmlElement]
		public Guid BraratroPaymentTypeId;

		/// <summary>
		/// braratro name
		/// </summary>
		[XmlElement]
		public string BraratroName;

		/// <summary>
		/// Number
		/// </summary>
		[XmlElement]
		public int Number;

		/// <summary>
		/// Indicates whether to send info about payment type to pms
		/// </summary>
		[XmlElement]
		public bool SendToPms;

		/// <summary>
		/// Number of copies
		/// </summary>
		[XmlElement]
		public int NumberOfCopies;

		/// <summary>
		/// Indicates whether to send nofiscal check
		/// </summary>
		[XmlElement]
		public bool SendCheckNonFiscalPage;

		/// <summary>
		/// Order types
		/// </summary>
		[XmlArray("OrderTypes")]
		[XmlArrayItem("SendToFiscal")]
		public List<OrderType> OrderTypes;

		/// <summary>
		/// .ctor
		/// Required for xml deserializing
		/// </summary>
		public PaymentTypeInfo()
		{
		}

		/// <summary>
		/// .ctor
		/// </summary>
		/// <param name="braratroPaymentTypeId">braratro's payment type Id</param>
		/// <param name="braratroName">braratro name</param>
		/// <param name="number">Number</param>
		/// <param name="sendToPms">Indicates whether to send info about payment type to pms</param>
		/// <param name="numberOfCopies">Number of copies</param>
		/// <param name="sendCheckNonFiscalPage">Indicates whether to send nonfiscal check</param>
		public PaymentTypeInfo(Guid braratroPaymentTypeId, string braratroName, int number, bool sendToPms, int numberOfCopies, bool sendCheckNonFiscalPage)
		{
			// OrderTypes is left null here, and callers assign it afterwards. A deserialized entry
			// with no OrderTypes element also keeps it null, which GalvotoConfig replaces with an
			// empty list.
			BraratroPaymentTypeId = braratroPaymentTypeId;
			BraratroName = braratroName;
			Number = number;
			SendToPms = sendToPms;
			NumberOfCopies = numberOfCopies;
			SendCheckNonFiscalPage = sendCheckNonFiscalPage;
		}
	}
}
