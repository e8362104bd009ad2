using Newtonsoft.Json;

namespace VGRecoveryServer.Common
{
	/// <summary>
	/// Session reply in which every member except the id is nullable, so a partial update can leave
	/// fields unset.
	/// </summary>
	public class ResponseTypeSessions
	{
		/// <summary>
		/// Session id
		/// </summary>
		public string gd
		{
			get;
			set;
		}
		/// <summary>
		/// Performed operation
		/// </summary>
		public ResponseTypeSessionsOperation? op
		{
			get;
			set;
		}
		/// <summary>
		/// Session state
		/// </summary>
		public virtual EnumState? st
		{
			get;
			set;
		}
		/// <summary>
		/// Recovered filename when finished
		/// </summary>
		public virtual string nf
		{
			get;
			set;
		}
		/// <summary>
		/// Session progress
		/// </summary>
		public virtual int? pr
		{
			get;
			set;
		}
		/// <summary>
		/// Session order number for displaying
		/// </summary>
		public virtual int? or
		{
			get;
			set;
		}
		/// <summary>
		/// Possibly actions
		/// </summary>
		public virtual int? ac
		{
			get;
			set;
		}
		/// <summary>
		/// Lets Newtonsoft.Json build instances through the empty constructor and then set
		/// properties, instead of the parameterized one.
		/// </summary>
		[JsonConstructor]
		public ResponseTypeSessions()
		{
		}
		/// <summary>
		/// The operation argument is not nullable here, so this constructor always sets op even
		/// though the property allows null.
		/// </summary>
		public ResponseTypeSessions(string guid,
			EnumState? state,
			string info,
			int? progress,
			int? orders,
			int? action, ResponseTypeSessionsOperation operation
			)
		{
			gd = guid;
			st = state;
			nf = info;
			pr = progress;
			or = orders;
			ac = action;
			op = operation;
		}
	}
}
