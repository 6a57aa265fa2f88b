/*
 * Holds the fixed button texts for the sync actions (sign in, sync now, stop, stopping and
 * connect) as constants; instances carry no state.
 */
namespace Prilevio
{
	/// <summary>
	/// Summary description for SyncController.
	/// </summary>
	public class SyncController
	{
		public const string SyncSignInActionText = "Sign In";
		public const string SyncSyncNowActionText = "Sync Now";
		public const string SyncStopSyncActionText = "Stop Sync";
		public const string SyncStoppingActionText = "Stopping...";
		public const string SyncConnectActionText = "Connect";

		public SyncController()
		{
		}
	}
}
