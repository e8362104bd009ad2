namespace VGRecoveryServer.Common
{
	/// <summary>
	/// Each value is a distinct bit, so several actions can be OR-combined into one int.
	/// </summary>
	public enum ResponseTypeSessionActions
	{
		EDIT = 0x1,
		CLONE = 0x2,
		VIEW = 0x4,
		DELETE = 0x8,
		START = 0x10,
		PURCHASE = 0x20
	}
}
