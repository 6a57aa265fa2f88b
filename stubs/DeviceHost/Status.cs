// Stand-in for Microsoft.WindowsMobile.Status. The phone's state is kept in the registry under
// HKLM\System\State\Phone: "Roaming" (DWORD, 1 while roaming, missing is 0), "OperatorName" and
// "OwnerNumber" (strings, missing is null). Battery and camera are the host's: its first battery
// in /sys/class/power_supply (none: NotPresent; 20 % or less: Low; 5 % or less: Critical) and any
// /dev/video* device. A RegistryState reads its value once a second and raises Changed when it
// differs from the last one read.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace Microsoft.WindowsMobile.Status
{
	public enum SystemProperty { PhoneRoaming }

	[Flags]
	public enum BatteryState { Normal = 0, NotPresent = 1, Charging = 2, Low = 4, Critical = 8 }

	public delegate void ChangeEventHandler(object sender, ChangeEventArgs args);

	public class ChangeEventArgs : EventArgs
	{
		public ChangeEventArgs(object newValue)
		{
			NewValue = newValue;
		}

		public object NewValue { get; private set; }
	}

	public class RegistryState
	{
		private readonly string key, valueName;
		private readonly object missing;
		private readonly Timer timer;
		private object value;

		public event ChangeEventHandler Changed;

		/// <summary>A missing value reads as null.</summary>
		public RegistryState(string key, string valueName) : this(key, valueName, null)
		{
		}

		internal RegistryState(string key, string valueName, object missing)
		{
			this.key = key;
			this.valueName = valueName;
			this.missing = missing;
			value = Registry.GetValue(key, valueName, missing);
			timer = new Timer(Poll, null, 1000, 1000);
		}

		private void Poll(object unused)
		{
			object now = Registry.GetValue(key, valueName, missing);
			if (Equals(now, value))
				return;
			value = now;
			ChangeEventHandler handler = Changed;
			if (handler != null)
				handler(this, new ChangeEventArgs(now));
		}
	}

	public class SystemState : RegistryState
	{
		private const string PhoneKey = @"HKEY_LOCAL_MACHINE\System\State\Phone";

		/// <summary>Watches the value that holds the property (PhoneRoaming: the Roaming value).</summary>
		public SystemState(SystemProperty property) : base(PhoneKey, "Roaming", 0)
		{
		}

		public static bool PhoneRoaming
		{
			get { return Convert.ToInt32(Registry.GetValue(PhoneKey, "Roaming", null) ?? 0) == 1; }
		}

		public static string PhoneOperatorName
		{
			get { return (string)Registry.GetValue(PhoneKey, "OperatorName", null); }
		}

		public static string OwnerPhoneNumber
		{
			get { return (string)Registry.GetValue(PhoneKey, "OwnerNumber", null); }
		}

		public static bool CameraPresent
		{
			get { return Directory.GetFileSystemEntries("/dev", "video*").Length > 0; }
		}

		public static BatteryState PowerBatteryState
		{
			get
			{
				string battery = Directory.Exists("/sys/class/power_supply") ? Directory.GetFileSystemEntries("/sys/class/power_supply").FirstOrDefault(d => System.IO.File.Exists(d + "/capacity")) : null;
				if (battery == null)
					return BatteryState.NotPresent;
				int percent = int.Parse(System.IO.File.ReadAllText(battery + "/capacity").Trim());
				BatteryState state = percent <= 5 ? BatteryState.Critical : percent <= 20 ? BatteryState.Low : BatteryState.Normal;
				if (System.IO.File.ReadAllText(battery + "/status").Trim() == "Charging")
					state |= BatteryState.Charging;
				return state;
			}
		}
	}
}
