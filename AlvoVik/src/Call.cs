using System;
using System.Collections;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace AlvoVik
{
	/// <summary>
	/// Module that sends the device's call log to the server.
	/// </summary>
	public class Call:Module
	{
		/// <summary>Type string for this module.</summary>
		public const string name = "call";
		/// <summary>Call log entry as the phone API fills it.</summary>
		[StructLayout(LayoutKind.Sequential)]
		struct CallLogEntry
		{
			/// <summary>
			/// Must hold the struct's marshalled size before the first read; it is set once at 58
			/// and the same entry is reused for every record.
			/// </summary>
			public int cbSize;
			public FILETIME ftStartTime;
			public FILETIME ftEndTime;
			public int iom;
			public int flags;
			public int cidt;
			public IntPtr pszNumber;
			public IntPtr pszName;
			public IntPtr pszNameType;
			public IntPtr pszNote;
		}
		[DllImport("phone")]
		static extern private int PhoneOpenCallLog(out IntPtr handle);
		[DllImport("phone")]
		static extern private int PhoneGetCallLogEntry(IntPtr handle, ref CallLogEntry entry);
		[DllImport("phone")]
		static extern private int PhoneCloseCallLog(IntPtr handle);
		/// <summary>The call kinds, in the order of the entry's iom value.</summary>
		static private string[] types = { "missed", "incoming", "outgoing" };
		///<summary></summary>
		override public string moduleName
		{
			get { return name; }
		}
		static private string Time(FILETIME time)
		{
			// The low half is cast to uint so a set top bit is not sign-extended over the high
			// half. For example, high 1 and low 0x80000000 give 0x180000000.
			return Utility.Epoch(DateTime.FromFileTime(((long)time.dwHighDateTime << 32) | (uint)time.dwLowDateTime)).ToString();
		}
		///<summary></summary>
		override public ArrayList GetAllClient()
		{
			ArrayList list = new ArrayList();
			IntPtr handle;
			if (PhoneOpenCallLog(out handle) != 0)
				throw new Exception("PhoneOpenCallLog failed");
			try
			{
				CallLogEntry entry = new CallLogEntry();
				entry.cbSize = Marshal.SizeOf(typeof(CallLogEntry));
				while (PhoneGetCallLogEntry(handle, ref entry) == 0)
				{
					Hashtable item = new Hashtable();
					item[keyPhoneNumber] = Marshal.PtrToStringUni(entry.pszNumber);
					item[keyName] = Marshal.PtrToStringUni(entry.pszName);
					// iom indexes types directly, so a value outside 0 to 2 throws and ends the
					// whole listing. The handle is still closed by the finally block.
					item[keyType] = types[entry.iom];
					item[keyTime] = Time(entry.ftStartTime);
					item[keyEndTime] = Time(entry.ftEndTime);
					// The check value is computed before the uid is added, so the uid never feeds
					// into it.
					item[keySyncCode] = Hash.CreateCheckValue(item);
					// Two calls to the same number that start in the same second get the same uid.
					item[keyUid] = (item[keyTime] + "." + item[keyPhoneNumber]).GetHashCode().ToString();
					list.Add(item);
				}
			}
			finally
			{
				PhoneCloseCallLog(handle);
			}
			return list;
		}
		///<summary></summary>
		public void Reconcile()
		{
			Reconcile(true, true);
		}
	}
}
