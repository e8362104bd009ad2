using System;

namespace VGRecoveryServer.Common
{
	/// <summary>
	/// Image details reply using public fields, which Newtonsoft.Json serializes like properties,
	/// so field names are the wire keys.
	/// </summary>
	public class ResponseTypeImage
	{
		/// <summary>
		/// Image Id
		/// </summary>
		public int id;
		/// <summary>
		/// Width
		/// </summary>
		public int wd;
		/// <summary>
		/// Height
		/// </summary>
		public int ht;
		/// <summary>
		/// Thumb width
		/// </summary>
		public int wth;
		/// <summary>
		/// Thumb height
		/// </summary>
		public int hth;
		/// <summary>
		/// Image adjustment mode (see VGEngine documentation)
		/// Flags mode should always be 0
		/// </summary>
		public int md;
		/// <summary>
		/// Checkout price (0 - No checkout)
		/// </summary>
		public int cp;
		/// <summary>
		/// Checkouted Image
		/// </summary>
		public CheckoutState ch;
		public int gr; //completeness in percent
		/// <summary>
		/// Arguments are assigned unchanged, so width, height and price are not checked for
		/// negative values here.
		/// </summary>
		public ResponseTypeImage(int id, int wd, int ht, int wth, int hth, int md, int cp, CheckoutState ch, int gr)
		{
			this.id = id;
			this.wd = wd;
			this.ht = ht;
			this.wth = wth;
			this.hth = hth;
			this.md = md;
			this.cp = cp;
			this.ch = ch;
			this.gr = gr;
		}
	}
}
