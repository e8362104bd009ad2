namespace VGRecoveryServer.Common
{
	/// <summary>
	/// Response status codes with explicit values, from OK = 0 to RATE_LIMIT = 13, so the numbers
	/// stay fixed if members are reordered.
	/// </summary>
	public enum ResponseState
	{
		OK = 0,
		NOK = 1,
		ERROR = 2,
		RETRY = 3,
		NETWORK = 4,
		SERVER_MAINTENANCE = 5,
		VERSION_OUT_OF_DATE = 6,
		SERVER_UNKOWN_RESULT = 7,
		SERVER_ERROR = 8,
		OTHER_SESSION_REQUIRED = 9,
		LOCAL_EXCEPTION = 10,
		CLIENT_ID_NOT_FOUND = 11,
		NOT_CONNECTED = 12,
		RATE_LIMIT = 13
	}
}
