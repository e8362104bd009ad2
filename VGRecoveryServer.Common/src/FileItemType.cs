/*
 * Item kinds for the tp properties of session file request and response types; implicit values
 * start at PATTERN = 0.
 */
namespace VGRecoveryServer.Common
{
	public enum FileItemType
	{
		PATTERN,
		FILE,
		DRIVE,
		EXTRACTED
	}
}
