using System;
using System.Collections;
using AlvoVik;
using AlvoVik.Communications;

namespace AlvoVik
{
	/// <summary>
	/// Used to indicate the changing state of a Client thread for the purpose of displaying status in the UI.
	/// </summary>
	public enum StateType
	{
		///<summary>indicates if the client has been authenticated</summary>
		Authenticated,
		///<summary>indicates if the client is authenticating</summary>
		Authenticating,
		///<summary>indicates if connections are allowed (config is correct)</summary>
		ConnectionAllowed,
		///<summary>sets the number of items in the Out queue</summary>
		QueueLength,
		///<summary>indicates if the client has been reconciled</summary>
		Reconciled,
		///<summary>indicates the percentage complete of a sync - per item (contact, event, etc)</summary>
		SyncProgress,
		///<summary>indicates the status of the push server connection - always subscribed or not</summary>
		PushServerConnected,
		///<summary>indicates the last sync failed</summary>
		SyncFailed,
		///<summary></summary>
		MediaCreated,
		///<summary></summary>
		MediaLocated,
		///<summary></summary>
		RemoteMediaUpdated,
		///<summary></summary>
		RemoteMediaCreated,
		///<summary></summary>
		RemoteUserUpdated
	};
	///<summary>
	/// Represents a change in Client state.
	/// </summary>
	///<param name="sender">The sender of the event.</param>
	///<param name="args">The arguments for the event.</param>
	public delegate void StateChangeEventHandler(object sender, StateChangeEventArgs args);

	///<summary>
	/// Signature for state change callbacks.
	/// </summary>
	///<param name="theObject"></param>	
	///<param name="e"></param>	
	public delegate void StateChangeHandler(object theObject, EventArgs e);

	///<summary>
	/// Signature for logger events.
	/// </summary>
	///<param name="sender">The object sending the event.</param>
	///<param name="e">Logger event args.</param>	
	public delegate void LoggerEventHandler(object sender, LoggerEventArgs e);
	
	///<summary>
	/// Signature for notification handlers.
	/// </summary>
	///<param name="message"></param>	
	public delegate string NotificationHandlerDelegate(string message);
	
	///<summary>
	/// Signature for controller file download complete events.
	/// </summary>
	///<param name="item"></param>
	///<param name="success"></param>	
	public delegate void FileDownloadCompleteDelegate(Hashtable item, bool success);
}

namespace AlvoVik.Communications
{
	///<summary>
	/// Signature for download events.
	/// </summary>
	///<param name="sender">The object sending the event.</param>
	///<param name="e">Download event args.</param>
	public delegate void DownloadEventHandler(object sender, DownloadEventArgs e);
}
