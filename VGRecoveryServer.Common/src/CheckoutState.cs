namespace VGRecoveryServer.Common
{
	/// <summary>
	/// Purchase state of an image; stored in ResponseTypeImage.ch.
	/// </summary>
	public enum CheckoutState
	{
		/// <summary>
		/// Nothing happens
		/// </summary>
		NONE = 0,
		/// <summary>
		/// Image is in cart, so not usable for browsing
		/// </summary>
		CART = 1,
		/// <summary>
		/// Image is bought so it cannot be checkouted now
		/// </summary>
		BOUGHT = 2
	}
}
