using System;
using System.Collections;
using System.IO;

namespace AlvoVik
{
	/// <summary>
	/// Module that sends the Internet Explorer favourites (.url files) to the server.
	/// </summary>
	public class Bookmark:Module
	{
		/// <summary>Type string for this module.</summary>
		public const string name = "bookmark";
		/// <summary>Folder holding the favourites.</summary>
		private const string favorites = @"\Windows\Favorites";
		///<summary></summary>
		override public string moduleName
		{
			get { return name; }
		}
		///<summary></summary>
		override public ArrayList GetAllClient()
		{
			ArrayList list = new ArrayList();
			if (!Directory.Exists(favorites))
				return list;
			foreach (string path in Directory.GetFiles(favorites, "*.url", SearchOption.AllDirectories))
			{
				Hashtable item = new Hashtable();
				item[keyType] = typeBookmark;
				item[keyName] = Path.GetFileNameWithoutExtension(path);
				foreach (string line in System.IO.File.ReadAllLines(path))
				{
					if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
						item[keyUrl] = line.Substring(4);
				}
				item[keySyncCode] = Hash.CreateCheckValue(item);
				item[keyUid] = path.GetHashCode().ToString();
				list.Add(item);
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
