/*
 * Forwards Windows messages about remote creation, deletion or change of PIM items to the callback
 * given at construction, passing the message number and both parameters.
 */
using System;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;

namespace AlvoVik
{
	public class MessageFilter : OpenNETCF.Windows.Forms.IMessageFilter
	{
		public const int	WM_APP	= 0x8000; //0x8000 through 0xBFFF
		public const int	PIM_ITEM_CREATED_LOCAL	= (WM_APP + 0x100);
		public const int	PIM_ITEM_DELETED_LOCAL	= (WM_APP + 0x101);
		public const int	PIM_ITEM_CHANGED_LOCAL	= (WM_APP + 0x102);
		public const int	PIM_ITEM_CREATED_REMOTE	= (WM_APP + 0x105);
		public const int	PIM_ITEM_DELETED_REMOTE	= (WM_APP + 0x106);
		public const int	PIM_ITEM_CHANGED_REMOTE	= (WM_APP + 0x107);

		private Contact.OutlookNotificationDelegate	callback;

		public MessageFilter(Contact.OutlookNotificationDelegate callbackIn)
		{
			callback	= callbackIn;
		}

		#region IMessageFilter Members

		public bool PreFilterMessage(ref Microsoft.WindowsCE.Forms.Message windowsMessage)
		{
			// Nothing is forwarded while contact notifications are off or a sync is running, and
			// local PIM messages are never forwarded.
			if(!Contact.NotificationsOn || State.syncing)
				return false;

			switch(windowsMessage.Msg)
			{
				case PIM_ITEM_CREATED_REMOTE:
				case PIM_ITEM_DELETED_REMOTE:
				case PIM_ITEM_CHANGED_REMOTE:
					try
					{
						callback(windowsMessage.Msg, windowsMessage.WParam, windowsMessage.LParam);
					}
					catch(Exception e)
					{
						Logger.Log("Contact.PreFilterMessage", e);
					}
					break;
			}
			// Returning false lets every message, forwarded or not, continue to normal dispatch.
			return false;
		}

		#endregion
	}
}
