/*
 * Client kinds, each pinned to an explicit integer from 0 to 4.
 */
namespace VGRecoveryServer.Common
{
	public enum ClientType
	{
		CUSTOMER_FULL = 0,
		CUSTOMER_TRIAL = 1,
		RESELLER_HOST = 2,
		RESELLER_CLIENT = 3,
		DESKTOP = 4
	}

}
