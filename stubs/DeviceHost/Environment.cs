// Stand-in for OpenNETCF.EnvironmentEx: the device's tick count, folder names and drives. The
// device's paths stay as the device writes them; under Mono they are names in the working directory.
using System;

namespace OpenNETCF
{
	public static class EnvironmentEx
	{
		public enum SpecialFolder { Personal, MyDocuments }

		/// <summary>Milliseconds since the system started.</summary>
		public static int TickCount
		{
			get { return Environment.TickCount; }
		}

		/// <summary>The device's name for the folder ("\My Documents" for both).</summary>
		public static string GetFolderPath(SpecialFolder folder)
		{
			return "\\My Documents";
		}

		/// <summary>The device has one drive, its root "\"; no storage card.</summary>
		public static string[] GetLogicalDrives()
		{
			return new string[] { "\\" };
		}
	}
}
