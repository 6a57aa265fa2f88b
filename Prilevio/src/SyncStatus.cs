/*
 * Sync states numbered implicitly from zero in order, alongside handler delegates for
 * media-item-changed and sync events.
 */
namespace Prilevio
{
	public delegate void MediaItemChangedEventHandler(object sender, MediaItemChangedEventArgs e);

	public enum SyncStatus {
		Authenticating,
		AuthenticationFailed,
		Syncing,
		Synced,
		Stopping,
		NotConnected,
		NotSynced,
		Unknown
	}

	public delegate void SyncEventHandler(object sender, SyncEventArgs args);
}
