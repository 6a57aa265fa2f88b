using System;
using System.Collections;
using Microsoft.WindowsMobile.PocketOutlook;

namespace AlvoVik
{
	/// <summary>
	/// Module that sends the device's text messages to the server.
	/// </summary>
	public class Message:Module
	{
		/// <summary>Type string for the Body attribute.</summary>
		public const string keyBody = "body";
		/// <summary>Type string for this module.</summary>
		public const string name = "message";
		///<summary></summary>
		override public string moduleName
		{
			get { return name; }
		}
		///<summary></summary>
		override public ArrayList GetAllClient()
		{
			ArrayList list = new ArrayList();
			SmsAccount account = State.outlook.SmsAccount;
			Add(list, account.Inbox, "received");
			Add(list, account.SentItems, "sent");
			return list;
		}
		private void Add(ArrayList list, SmsFolder folder, string type)
		{
			foreach (SmsMessage sms in folder.Items)
			{
				Hashtable item = new Hashtable();
				item[keyType] = type;
				item[keyPhoneNumber] = sms.Number;
				item[keyBody] = sms.Body;
				item[keyTime] = Utility.Epoch(sms.Time).ToString();
				item[keySyncCode] = Hash.CreateCheckValue(item);
				item[keyUid] = (item[keyTime] + "." + sms.Number + "." + sms.Body).GetHashCode().ToString();
				list.Add(item);
			}
		}
		///<summary></summary>
		public void Reconcile()
		{
			Reconcile(true, true);
		}
	}
}
