namespace Prilevio
{
	/// <summary>
	/// Window messages of the device keys.
	/// </summary>
	public class CotulaKeys
	{
		public const int WM_HOTKEY = 0x312;
	}
}
