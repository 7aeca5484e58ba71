namespace Garravel
{
	/// <summary>
	/// A product of the store as the store prices it.
	/// </summary>
	public class ProductInfo
	{
		public string productID;
		/// <summary>
		/// The price as the store shows it, e.g. "0.99 USD".
		/// </summary>
		public string price;
		public float priceNumber;
		public string priceCurrency;
	}
}
