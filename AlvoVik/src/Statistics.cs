using System;
using System.Collections;
using Microsoft.WindowsMobile.Status;

namespace AlvoVik
{
	/// <summary>
	/// Facts about the device, sent at sign-in, and counters of events such as broken sockets.
	/// </summary>
	public class Statistics
	{
		static Hashtable values = new Hashtable();
		///<summary>Reads the device facts once.</summary>
		public static bool Initialize()
		{
			values["carrier"] = SystemState.PhoneOperatorName;
			values["common-language-runtime-version"] = Environment.Version.ToString();
			values["has-camera"] = SystemState.CameraPresent ? Module.valueTrue : Module.valueFalse;
			values["oem-string"] = Utility.SystemParameter(Utility.SPI_GETOEMINFO);
			values["operating-system-version"] = Environment.OSVersion.Version.ToString();
			values["platform-name"] = Utility.SystemParameter(Utility.SPI_GETPLATFORMTYPE);
			return true;
		}
		///<summary></summary>
		public static string Get(string key)
		{
			return Convert.ToString(values[key]);
		}
		///<summary></summary>
		public static void Increment(string key)
		{
			values[key] = Convert.ToInt32(values[key]) + 1;
		}
	}
}
