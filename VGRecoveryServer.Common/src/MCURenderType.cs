/*
 * Selects how MCUFileFacade.GetImage renders; values are implicit, so NATIVE is 0.
 */
namespace VGRecoveryServer.Common
{
	public enum MCURenderType
	{
		NATIVE,
		ACONLY
	}
}
