/*
 * Holds one tax-category mapping in the config file. It ties a catalog category, matched by its
 * Guid, to an Index, a rate, a taxable flag and a type string, and each field is serialized as its
 * own element. GalvotoConfig creates and refreshes these entries from the catalog, keeping only
 * Index and TaxType from the file, and its Validate rejects the config when an Index is out of
 * range.
 */
namespace Brarovo.Front.Api.Galvoto
{
	using System;
	using System.Xml.Serialization;

	/// <summary>
	/// Tax info
	/// </summary>
	[XmlRoot("TaxInfo")]
	public sealed class TaxInfo
	{
		/// <summary>
		/// Braratro tax category Id
		/// </summary>
		[XmlElement]
		public Guid BraratroTaxCategoryId;

		/// <summary>
		/// Braratro name
		/// </summary>
		[XmlElement]
		public string BraratroName;

		/// <summary>
		/// Index
		/// </summary>
		[XmlElement]
		public int Index;

		/// <summary>
		/// Tax rate
		/// </summary>
		[XmlElement]
		public decimal TaxRate;

		/// <summary>
		/// Indicates whether tax is taxable
		/// </summary>
		[XmlElement]
		public bool IsTaxable;

		/// <summary>
		/// Type of tax
		/// </summary>
		[XmlElement]
		public string TaxType;

		/// <summary>
		/// .ctor
		/// Required for xml deserializing
		/// </summary>
		public TaxInfo()
		{
		}

		/// <summary>
		/// .ctor
		/// </summary>
		/// <param name="braratroTaxCategoryId">braratro's tax category Id</param>
		/// <param name="braratroName">braratro name</param>
		/// <param name="index">Index</param>
		/// <param name="taxRate">Tax rate</param>
		/// <param name="isTaxable">Tax rate is taxable flag</param>
		/// <param name="taxType">Type of tax</param>
		public TaxInfo(Guid braratroTaxCategoryId, string braratroName, int index, decimal taxRate, bool isTaxable, string taxType)
		{
			// Stores every value as given with no checks, so the range of Index is enforced only
			// by GalvotoConfig.Validate.
			BraratroTaxCategoryId = braratroTaxCategoryId;
			BraratroName = braratroName;
			Index = index;
			TaxRate = taxRate;
			IsTaxable = isTaxable;
			TaxType = taxType;
		}
	}
}
