using Newtonsoft.Json;

namespace VGRecoveryServer.Common
{
	/// <summary>
	/// Reply for one session file entry; property names are the serialized keys and must match the
	/// client.
	/// </summary>
	public class ResponseTypeSessionFile
	{
		public string nm //file name or code
		{
			get;
			set;
		}
		public string gd //file guid
		{
			get;
			set;
		}
		public FileItemType tp //item type
		{
			get;
			set;
		}
		/// <summary>
		/// Stores the arguments unchanged; no argument is validated.
		/// </summary>
		public ResponseTypeSessionFile(string name, string fileguid, FileItemType type)
		{
			nm = name;
			gd = fileguid;
			tp = type;

		}
	}
}
