// Stand-in for the text messages of Microsoft.WindowsMobile.PocketOutlook: OutlookSession.SmsAccount
// with its Inbox and SentItems folders of SmsMessage. The device's messages are the plain text file
// "sms.txt" in the working directory, one message per line:
// Inbox|SentItems<TAB>time<TAB>number<TAB>body
// with time in seconds since 1970 (UTC) and the body running to the end of the line.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.WindowsMobile.PocketOutlook
{
	public partial class OutlookSession
	{
		public SmsAccount SmsAccount
		{
			get { return new SmsAccount(); }
		}
	}

	public class SmsAccount
	{
		public SmsFolder Inbox
		{
			get { return new SmsFolder("Inbox"); }
		}

		public SmsFolder SentItems
		{
			get { return new SmsFolder("SentItems"); }
		}
	}

	public class SmsFolder
	{
		private readonly string name;

		internal SmsFolder(string name)
		{
			this.name = name;
		}

		/// <summary>The folder's messages as the store holds them now.</summary>
		public List<SmsMessage> Items
		{
			get
			{
				List<SmsMessage> items = new List<SmsMessage>();
				if (!File.Exists("sms.txt"))
					return items;
				foreach (string line in File.ReadAllLines("sms.txt"))
				{
					string[] part = line.Split(new char[] { '\t' }, 4);
					if (part.Length == 4 && part[0] == name)
						items.Add(new SmsMessage(part[2], part[3], DateTimeOffset.FromUnixTimeSeconds(long.Parse(part[1])).LocalDateTime));
				}
				return items;
			}
		}
	}

	public class SmsMessage
	{
		internal SmsMessage(string number, string body, DateTime time)
		{
			Number = number;
			Body = body;
			Time = time;
		}

		/// <summary>The other party: the sender of a received message, the recipient of a sent one.</summary>
		public string Number { get; private set; }
		public string Body { get; private set; }
		public DateTime Time { get; private set; }
	}
}
