using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Microsoft.WindowsMobile.Configuration;
using Microsoft.WindowsMobile.Status;

namespace AlvoVik
{
	/// <summary>
	/// Device helpers shared by the modules and the UI.
	/// </summary>
	public static class Utility
	{
		internal const uint SPI_GETPLATFORMTYPE = 257;
		internal const uint SPI_GETOEMINFO = 258;
		/// <summary>Most items one batch request carries.</summary>
		const int chunkSize = 10;
		/// <summary>Modules whose failures leave the device out of sync; the one-time modules
		/// (alarm, sound, theme and the file sets) and posts, shares and logs do not.</summary>
		static readonly string[] syncModules = { "contact", "call", "message", "bookmark", "speeddial", "media" };
		static readonly DateTime epochStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		[DllImport("coredll", CharSet = CharSet.Unicode)]
		static extern bool SystemParametersInfo(uint action, uint size, StringBuilder buffer, uint winIni);
		[DllImport("coredll")]
		static extern void GlobalMemoryStatus(uint[] memoryStatus);
		[DllImport("coredll")]
		static extern bool GetSystemPowerStatusEx(byte[] powerStatus, bool update);

		/// <summary>A text setting of the device: its platform type or OEM name.</summary>
		internal static string SystemParameter(uint action)
		{
			StringBuilder text = new StringBuilder(128);
			SystemParametersInfo(action, (uint)text.Capacity * 2, text, 0);
			return text.ToString();
		}
		///<summary>True on a touch-screen Pocket PC, false on a Smartphone.</summary>
		public static bool IsPocketPC()
		{
			return SystemParameter(SPI_GETPLATFORMTYPE) == "PocketPC";
		}
		///<summary>Seconds since 1970-01-01 UTC.</summary>
		public static int Epoch(DateTime time)
		{
			return (int)(time.ToUniversalTime() - epochStart).TotalSeconds;
		}

		static byte[] Digest(string text)
		{
			return SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(text));
		}
		///<summary>The initialization vector named by the label.</summary>
		public static byte[] GetIV(string label)
		{
			byte[] iv = new byte[16];
			Array.Copy(Digest(label), iv, iv.Length);
			return iv;
		}
		/// <summary>AES keyed to this device, so the stored bytes open only here.</summary>
		static SymmetricAlgorithm Cipher(byte[] iv)
		{
			Aes aes = Aes.Create();
			aes.Key = Digest(GetDeviceID());
			aes.IV = iv;
			return aes;
		}
		///<summary></summary>
		public static byte[] Encrypt(string text, byte[] iv)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			return Cipher(iv).CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
		}
		///<summary></summary>
		public static string Decrypt(byte[] data, byte[] iv)
		{
			return Encoding.UTF8.GetString(Cipher(iv).CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
		}
		///<summary>A hash of the machine's name, the same on every run.</summary>
		public static string GetDeviceID()
		{
			return BitConverter.ToString(Digest(Environment.MachineName)).Replace("-", "");
		}
		///<summary>The device's own number, null when unknown.</summary>
		public static string GetPhoneNumber()
		{
			return SystemState.OwnerPhoneNumber;
		}
		/// <summary>
		/// Takes up to chunkSize items off the front of the list and returns them; null once the
		/// list is empty.
		/// </summary>
		public static ArrayList ChunkItems(ArrayList items)
		{
			if (items.Count == 0)
				return null;
			int count = Math.Min(chunkSize, items.Count);
			ArrayList chunk = new ArrayList(items.GetRange(0, count));
			items.RemoveRange(0, count);
			return chunk;
		}
		///<summary>Takes a module name ("contact") or its rest name ("contacts", "contacts/media").</summary>
		public static bool DoesModuleSyncMatter(string module)
		{
			return Array.IndexOf(syncModules, module.Split('/')[0].TrimEnd('s')) != -1;
		}
		///<summary></summary>
		public static string DashToUnderscore(string name)
		{
			return name.Replace("-", "_");
		}
		///<summary>The element the server wraps a list of this module's records in.</summary>
		public static string LocalToRemoteResourceName(string module)
		{
			return Rest.RestName(module);
		}
		///<summary>A copy of bottom with every entry of top laid over it.</summary>
		public static Hashtable Overlay(Hashtable top, Hashtable bottom)
		{
			Hashtable result = bottom == null ? new Hashtable() : new Hashtable(bottom);
			foreach (DictionaryEntry entry in top)
				result[entry.Key] = entry.Value;
			return result;
		}
		///<summary>Stores when the module last synced, under its registry key.</summary>
		public static void SetSyncTime(string module, DateTime time)
		{
			RegistryKey key = Registry.CurrentUser.CreateSubKey(State.Registry.Path + "\\" + module);
			key.SetValue(State.Registry.keySyncTime, Epoch(time));
			key.Close();
		}
		///<summary>A hash of the picture's pixels; -1 when it cannot be read.</summary>
		public static int ImageHash(Bitmap image)
		{
			try
			{
				MemoryStream stream = new MemoryStream();
				SaveBitmapToStream(image, stream);
				int hash = 5381;
				foreach (byte b in stream.ToArray())
					hash = hash * 33 + b;
				return hash & int.MaxValue;
			}
			catch (Exception)
			{
				return -1;
			}
		}
		///<summary>Index of the first digit, -1 when there is none.</summary>
		public static int IndexOfFirstNumber(string text)
		{
			return text.IndexOfAny("0123456789".ToCharArray());
		}
		///<summary></summary>
		public static void SaveBitmapToStream(Bitmap image, Stream stream)
		{
			image.Save(stream, ImageFormat.Bmp);
		}
		/// <summary>
		/// The thumbnail a camera stores in the Exif (APP1) header of a JPEG: the bytes from its
		/// own start-of-image to end-of-image marker. Null when there is none.
		/// </summary>
		public static MemoryStream GetJpgThumb(Stream input)
		{
			byte[] head = new byte[65536 + 4];
			int length = input.Read(head, 0, head.Length);
			int position = 2;
			// Header segments: FF, marker, two length bytes; the image data starts at FF DA.
			while (position + 4 <= length && head[position] == 0xFF && head[position + 1] != 0xDA)
			{
				int end = Math.Min(length, position + 2 + (head[position + 2] << 8 | head[position + 3]));
				if (head[position + 1] == 0xE1)
				{
					int start = IndexOfMarker(head, 0xD8, position + 4, end);
					int stop = IndexOfMarker(head, 0xD9, start + 2, end);
					if (start != -1 && stop != -1)
						return new MemoryStream(head, start, stop + 2 - start);
				}
				position = end;
			}
			return null;
		}

		static int IndexOfMarker(byte[] data, byte marker, int from, int to)
		{
			for (int i = Math.Max(from, 0); i + 1 < to; i++)
				if (data[i] == 0xFF && data[i + 1] == marker)
					return i;
			return -1;
		}
		///<summary>Applies a wap-provisioningdoc; queries come back answered.</summary>
		public static XmlDocument Provision(XmlDocument document)
		{
			return ConfigurationManager.ProcessConfiguration(document, false);
		}
		///<summary></summary>
		public static string Provision(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			return Provision(document).OuterXml;
		}
		///<summary>The provisioning template of that name in Resource.</summary>
		public static XmlDocument GetProvisioningXml(string name)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml((string)typeof(Resource).GetField(name).GetValue(null));
			return document;
		}
		///<summary></summary>
		public static void addParm(XmlDocument document, XmlElement parent, string name, string value)
		{
			XmlElement parm = (XmlElement)parent.AppendChild(document.CreateElement("parm"));
			parm.SetAttribute("name", name);
			parm.SetAttribute("value", value);
		}
		///<summary>Deletes contact pictures an earlier run downloaded and left behind.</summary>
		public static void CleanDevice()
		{
			try
			{
				string temp = Path.GetFullPath(Contact.tempContactPictureFile);
				foreach (string file in Directory.GetFiles(Path.GetDirectoryName(temp)))
				{
					if (Path.GetFileName(file).StartsWith(Path.GetFileName(temp)))
						System.IO.File.Delete(file);
				}
			}
			catch (Exception e)
			{
				Logger.Log("Utility.CleanDevice", e);
			}
		}
		///<summary></summary>
		public static void OpenBrowser(string url)
		{
			System.Diagnostics.Process.Start(url);
		}
		///<summary>A short buzz; the host has no motor, so it beeps.</summary>
		public static void VibrateShort()
		{
			Console.Beep();
		}
		///<summary>Lets other threads, the UI first, run.</summary>
		public static void Yield()
		{
			Thread.Sleep(1);
		}
		///<summary></summary>
		public static void SendFormToBack(Form form)
		{
			form.SendToBack();
		}
		///<summary>Free physical memory in bytes.</summary>
		public static int AvailableMemory
		{
			get
			{
				uint[] memoryStatus = new uint[8];
				memoryStatus[0] = 32;
				GlobalMemoryStatus(memoryStatus);
				return (int)Math.Min(memoryStatus[3], int.MaxValue);
			}
		}
		///<summary>Free bytes on the store the program writes to.</summary>
		public static long AvailableStorage()
		{
			return new DriveInfo(Path.GetPathRoot(Environment.CurrentDirectory)).AvailableFreeSpace;
		}
		///<summary>Battery charge in percent, 255 when unknown.</summary>
		public static int BatteryPercentage
		{
			get
			{
				byte[] powerStatus = new byte[24];
				GetSystemPowerStatusEx(powerStatus, true);
				return powerStatus[2];
			}
		}
	}
}
