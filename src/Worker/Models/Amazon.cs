namespace ALDATO.Worker.Amazon.Response
{
	/// <summary>
	/// The Product Advertising API answer (XML, root "ItemLookupResponse") to an ItemLookup with
	/// the response group Images; Request and Item are the ones inside "Items".
	/// </summary>
	public class WrkAmazonImageResponse
	{
		/// <summary>
		/// An error answer (ItemLookupErrorResponse) has none: then it counts as not valid.
		/// </summary>
		public Request Request { get; set; } = new Request();
		public Item Item { get; set; }
	}

	public class Request
	{
		public bool IsValid { get; set; }
	}

	public class Item
	{
		public ItemImage SmallImage { get; set; }
		public ItemImage MediumImage { get; set; }
		public ItemImage LargeImage { get; set; }
	}

	public class ItemImage
	{
		public string URL { get; set; }
	}
}
