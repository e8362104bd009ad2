// Resource ids of Resources/ (as aapt generates them).
namespace GarraLin.Droid
{
	public partial class Resource
	{
		public partial class Layout
		{
			public const int Tabbar = 0x7f0b0001;
			public const int Toolbar = 0x7f0b0002;
		}
	}
}
