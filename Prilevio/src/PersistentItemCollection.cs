/*
 * Holds PersistentItems by key, all sharing one directory and extension, which Add and the indexer
 * setters stamp onto each item. Read rebuilds the collection from the XML files on disk, keeps the
 * newest items, and deletes the files of older ones.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;

namespace Prilevio
{
	public class PersistentItemCollection : NameObjectCollectionBase {
		private string fileLocations;
		public string Location {
			get {return fileLocations;}
			set {
				fileLocations = value;
				// Setting Location creates the directory if needed, so Read and file writes can
				// assume it exists.
				if (!Directory.Exists(value))
					Directory.CreateDirectory(value);
			}
		}
		public string Extension;

		public void RemoveAll() {
			throw new Exception();
		}

		public void Add(string key, PersistentItem value) {
			value.Location = Location;
			value.Extension = Extension;
			value.Key = key;
			base.BaseAdd(key, value);
		}

		public PersistentItem this[string key] {
			get {
				if (base.BaseGet(key) == null) {
					PersistentItem temp = new PersistentItem();
					temp.Location = this.Location;
					temp.Extension = this.Extension;
					temp.Key = key;
					temp.ReadProperties();
				}
				return (PersistentItem) base.BaseGet(key);
			}
			set {
				value.Location = this.Location;
				value.Key = key;
				value.Extension = this.Extension;
			  base.BaseSet(key, value);
			}
		}
		public PersistentItem this[int index] {
			get {
				return (PersistentItem) base.BaseGet(index);
			}
			set {
				value.Location = this.Location;
				value.Extension = this.Extension;
				// Takes the key from the item's "uid" property, so that property must be present.
				value.Key = value.Properties["uid"].ToString();
				base.BaseSet(index, value);
			}
		}

		public void Read() {
			try {
			DirectoryInfo d = new DirectoryInfo(Location);
			ArrayList subs = new ArrayList();
			FileSystemInfo[] infos = d.GetFileSystemInfos();
			foreach (FileSystemInfo info in infos) {
				// Leaving here adds nothing, because items are only added after the scan finishes.
				if (Client.ExitApplication)
					return;
				if ((info is FileInfo) && info.Name.EndsWith(".xml")) {
					PersistentItem item = new PersistentItem();
					item.Key = Path.GetFileNameWithoutExtension(info.Name);
					item.Location = Location;
					item.Extension = Extension;
					item.ReadProperties();
					subs.Add(item);
				}
			}
			// The sort is ascending by timestamp, so walking from the end visits the newest first.
			subs.Sort(new HashtableTimestampComparer());
			int max_prefetch = 250;
			for (int y = subs.Count-1; y >= 0; y--) {
				// Pre-decrement means 249 items are kept, not 250: the counter goes 249 down to 1
				// while adding, then hits 0 and the remaining older items have their files
				// deleted.
				if (--max_prefetch > 0) {
					this.Add(((PersistentItem) subs[y]).Key, (PersistentItem) subs[y]);
				} else {
					((PersistentItem) subs[y]).Remove();
				}
			}
			} catch {}
		}

		public void Purge(int count) {
		}
	}

	public class HashtableTimestampComparer : System.Collections.IComparer
	{
		int IComparer.Compare(object a, object b)
		{
			Hashtable h1 = ((PersistentItem) a).Properties;

			Hashtable h2 = ((PersistentItem) b).Properties;

			// Items missing a timestamp compare equal to anything; a non-integer timestamp throws,
			// which Read's catch swallows, leaving the collection empty.
			if (!h1.ContainsKey("timestamp") || !h2.ContainsKey("timestamp"))
				return 0;

			int n1 = int.Parse(h1["timestamp"].ToString());
			int n2 = int.Parse(h2["timestamp"].ToString());
			if (n1 < n2)
				return -1;
			if (n1 > n2)
				return 1;
			return 0;
		}
	}

}
