/*
 * Three kinds with explicit values, from NO = 0 to COLORCORRECTED = 2.
 */
namespace VGRecoveryServer.Common
{
	public enum RecType
	{
		NO = 0,
		THUMBNAIL = 1,
		COLORCORRECTED = 2
	}
}
