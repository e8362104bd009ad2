namespace VGRecoveryServer.Common
{
	/// <summary>
	/// Session states with explicit hex values from 0x0 to 0xb.
	/// </summary>
	public enum EnumState
	{
		/// <summary>
		/// ResponseTypeSessions.st holds one of these as a nullable value.
		/// </summary>
		INIT = 0x0,
		LOAD = 0x1,
		STARTED = 0x2,
		FINISHED = 0x3,
		EMPTY = 0x4,
		DELETED = 0x5,
		PREPARED = 0x6,
		ERROR = 0x7,
		PACKING = 0x8,
		LOADPATTERN = 0x9,
		INVALIDPATTERN = 0xa,
		WAIT = 0xb
	}
}
