/*
 * Saves an item's property table as an XML file and its image stream as a second file, both named
 * from Key in Location, with Extension for the stream. Set writes both and Get reads both back.
 * The open stream lives inside Properties under keyPersistedStream, so the table is both saved
 * data and the holder of a live stream.
 */
using System;
using System.Collections;
using System.IO;
using AlvoVik;
using File = System.IO.File;
using Microsoft.WindowsCE.Forms;



namespace Prilevio
{
	public class PersistentItem {
		public const string keyPersistedStream = "persisted-stream";

		private Hashtable properties;
	
		private string location;
		public string Extension;
		private string key;

		public PersistentItem()  {}

		public Hashtable Properties {
			get {return properties;}
			set {properties = value;}
		}

		private bool dirty = false;
		public bool Dirty {
			get {return dirty;}
			set {dirty = value;}
		}

		public string Location {
			get {return location;}
			set {location = value;}
		}

		public string Key {
			get {return key;}
			set {key = value;}
		}

		public void Set() {
			WriteProperties();
			WriteStream();
		}

		/// <summary>
		/// Rejects keys containing path separators or a drive colon, so every file stays directly
		/// inside Location; a null key is not rejected here.
		/// </summary>
		private string FilePath(string extension) {
			if (key != null && key.IndexOfAny(new char[] { '\\', '/', ':' }) >= 0)
				throw new ArgumentException("Key must be a plain file name", "key");
			return Path.Combine(Location, key + "." + extension);
		}
		public void WriteProperties() {
			try {
				// store properties to disk
				Hashtable t = new Hashtable();
				t["properties"] = Properties;
				string file = FilePath("xml");
								
				string xmlstr = Hash.ToXml(t);
				StreamWriter sw = File.CreateText(file);
				sw.Write(xmlstr);
				sw.Close();
			} catch (Exception x) {
				Logger.Log("[UI] PI.WP", x);
			}
		}
		/// <summary>
		/// Writes nothing when free storage is below 500000, and throws if there is no stream. The
		/// stream under the key must be a MemoryStream, and it is rewound first so the whole buffer
		/// is written.
		/// </summary>
		private void WriteStream() {
			if (Utility.AvailableStorage() < 500000)
				return;
			if (Hash.AssertKey(Properties, keyPersistedStream)) {
				MemoryStream s = (MemoryStream) Properties[keyPersistedStream];
				s.Seek(0, SeekOrigin.Begin);
				string dstfile = FilePath(this.Extension);
				using (FileStream o = File.Create(dstfile))
					s.WriteTo(o);
			} else {
				throw new ArgumentException("No memory stream to write", keyPersistedStream);
			}
		}

		/// <summary>
		/// Properties must load first: GetStream needs a non-null table to store the opened file
		/// stream in.
		/// </summary>
		public void Get() {
			ReadProperties();
			GetStream();
		}
		public void ReadProperties() {
			try {
				string file = FilePath("xml");
				// read properties from disk
				Hashtable props = Hash.FromXmlFile(file);
				if (props != null && props.ContainsKey("properties")) {
					Properties = (Hashtable) props["properties"];
					// Any stream entry loaded back from the XML is removed, so GetStream always
					// decides for itself whether to reuse a stream or open the file.
					if (Properties.ContainsKey(keyPersistedStream))
						Properties.Remove(keyPersistedStream);
				}
			} catch {}
		}
		public void ReleaseStream() {
			try {
				if (Hash.AssertKey(Properties, keyPersistedStream)) {
					Stream s = (Stream) Properties[keyPersistedStream];
					s.Close();
					Properties[keyPersistedStream] = null;
				}
			} catch {}
		}
		public string GetFilename() {
			return FilePath(this.Extension);
		}

		public void GetStream() {
			try {
				if (Hash.AssertKey(Properties, keyPersistedStream)) {
					Stream t = (Stream) Properties[keyPersistedStream];
					// A readable stream is rewound and reused. A closed one is released so the
					// file is opened again below.
					if (t.CanRead) {
						t.Seek(0, SeekOrigin.Begin);
						return;
					} else {
						ReleaseStream();
					}
				}
				string filename = GetFilename();
				if (Properties != null && File.Exists(filename)) {
					// This stream stays open and is owned by Properties until ReleaseStream closes
					// it.
					Stream s = File.OpenRead(filename);
					Properties[keyPersistedStream] = s;
				}
			} catch {}
		}

		public bool Cached {
			get {
				try {
					return File.Exists(GetFilename());
				} catch {}
				return false;
			}
		}

		/// <summary>
		/// Deletes the stream file and the XML file; any failure is swallowed, so a failed delete
		/// leaves files behind with no error.
		/// </summary>
		public void Remove() {
			try {
				if (File.Exists(GetFilename()))
					File.Delete(GetFilename());

				string file = FilePath("xml");
				if (File.Exists(file))
					File.Delete(file);
			} catch {}
		}
	}

}
