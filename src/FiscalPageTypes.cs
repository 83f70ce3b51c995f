namespace Brarovo.Front.Api.Galvoto
{
	/// <summary>
	/// Form of the fiscal page (GalvotoConfig.FiscalPageType); the numbers are those of <see cref="Device.PageType"/>.
	/// </summary>
	public enum FiscalPageTypes
	{
		None = 0,
		TwoPages = 1,
		InternalForm = 2
	}

	/// <summary>
	/// VAT indexes of the fiscal device; a config tax index runs from None to Vat8 - 1.
	/// </summary>
	public enum KktVatIndexes
	{
		None = 0,
		Vat1,
		Vat2,
		Vat3,
		Vat4,
		Vat5,
		Vat6,
		Vat7,
		Vat8
	}
}
