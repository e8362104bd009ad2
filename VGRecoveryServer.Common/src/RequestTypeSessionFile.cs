using Newtonsoft.Json;

namespace VGRecoveryServer.Common
{
	/// <summary>
	/// Request body for a session file entry; the short property names are the JSON member names,
	/// so renaming a property changes the wire format.
	/// </summary>
	public class RequestTypeSessionFile
	{
		public long ct //count
		{
			get;
			set;
		}
		public int sz //chunk size
		{
			get;
			set;
		}
		public string nm //file name, path to directory or code for pattern or path to directory for external storage
		{
			get;
			set;
		}
		public string cd //pattern, external storage code or directory code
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
		/// Values are stored as given, with no range or null checks.
		/// </summary>
		public RequestTypeSessionFile(long count, int size, string name, string code, FileItemType type)
		{
			ct = count;
			sz = size;
			nm = name;
			cd = code;
			tp = type;
		}
	}
}
