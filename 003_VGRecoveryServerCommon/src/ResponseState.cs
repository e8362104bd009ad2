namespace VGRecoveryServer.Common
{
	/// <summary>
	/// Explicit values keep the integer codes stable for clients that compare against them.
	/// </summary>
	public enum ResponseState
	{
		OK = 0,
		NOK = 1,
		ERROR = 2,
		RETRY = 3,
		NETWORK = 4
	}
}
