/*
 * Kind of change reported in ResponseTypeSessions.op; implicit values start at ADD = 0.
 */
namespace VGRecoveryServer.Common
{
	public enum ResponseTypeSessionsOperation
	{
		ADD,
		MODIFY,
		REMOVE
	}

}
