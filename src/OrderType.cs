/*
 * Records, for one order type, whether a payment is sent to fiscal. The id and name are written as
 * attributes and the flag as element text, so inside PaymentTypeInfo's list an entry appears as a
 * SendToFiscal element with orderTypeId and name attributes and true or false as its content. An
 * empty Guid marks the Default entry that GalvotoConfig always keeps.
 */
namespace Brarovo.Front.Api.Galvoto
{
	using System;
	using System.Xml.Serialization;

	/// <summary>
	/// OrderType info
	/// </summary>
	[XmlRoot("OrderType")]
	public sealed class OrderType
	{
		/// <summary>
		/// Gets or sets the OrderType identifier.
		/// </summary>
		/// <value>
		/// The OrderType identifier.
		/// </value>
		[XmlAttribute("orderTypeId")]
		public Guid OrderTypeId;

		/// <summary>
		/// Gets or sets the name of the OrderType.
		/// </summary>
		/// <value>
		/// The name of the OrderType.
		/// </value>
		[XmlAttribute("name")]
		public string Name;

		/// <summary>
		/// Gets or sets a value indicating whether to send to a fiscal
		/// </summary>
		/// <value>
		///   <c>true</c> if send to a fiscal; otherwise, <c>false</c>.
		/// </value>
		[XmlText]
		public bool SendToFiscal;

		/// <summary>
		/// Initializes a new instance of the <see cref="OrderType"/> class.
		/// </summary>
		public OrderType()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="OrderType" /> class.
		/// </summary>
		/// <param name="orderTypeId">The OrderType identifier.</param>
		/// <param name="name">The name.</param>
		/// <param name="sendToFiscal">if set to <c>true</c> [send to fiscal].</param>
		public OrderType(Guid orderTypeId, string name, bool sendToFiscal)
		{
			// Stores the values as given. GalvotoConfig passes either catalog values or the empty
			// Guid with the name Default.
			OrderTypeId = orderTypeId;
			Name = name;
			SendToFiscal = sendToFiscal;
		}
	}
}
