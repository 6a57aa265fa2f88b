using System;
using Device = AlvoVik;
using System.Collections;
using System.Xml;

namespace AlvoVik
{
	/// <summary>
	/// Module for accessing phone/os themes.
	/// </summary>
	public class Theme:Module
	{
		/// <summary>Type string for the Layout attribute.</summary>
		public const string keyLayout = "layout";
		/// <summary>Type string for the Colors attribute.</summary>
		public const string keyColors = "colors";
		/// <summary>Type string for the Wallpaper attribute.</summary>
		public const string keyWallpaper = "wallpaper";
		/// <summary>Type string for the Timeout attribute.</summary>
		public const string keyTimeout = "timeout";
		/// <summary>Type string for the type attribute.</summary>
		public const string keyThemeType = "theme-type";
		/// <summary>Type string for this module.</summary>
		public const string name = "theme";		
		///<summary></summary>
		override public string moduleName
		{	
			get { return name; }
		}
		///<summary></summary>
		public void created(Hashtable item)
		{
			this.Set(item);
		}
		///<summary></summary>
		public void updated(Hashtable item)
		{
			this.Set(item);
		}
		///<summary></summary>
		public void destroyed(Hashtable item)
		{
		}
		///<summary></summary>
		private Hashtable themeMap;
		///<summary></summary>
		override public bool Initialize()
		{
			try
			{
				if(this.initialized)
				{
					// Returns false when already initialized, the same as Sound.Initialize.
					return false;
				}
				this.themeMap = Hash.HashBuilder(Resource.themeMap);
				initialized = true;
				return true;
			}
			catch (Exception x)
			{
				Logger.Log("Theme.Initialize", x);
			}
			return false;
		}
		///<summary></summary>
		public void SetUniqueId(Hashtable item)
		{
			try
			{
				if(!Hash.AssertRequiredKeys(item, new string[]{keyThemeType,keyFile}))
				{
					throw new Exception();
				}
				// The uid comes only from the theme type and the sync code only from the file, the
				// same scheme as Sound.
				item[keyUid] = item[keyThemeType].ToString().GetHashCode().ToString();
				item[keySyncCode] = item[keyFile].ToString().GetHashCode().ToString();
			}
			catch (Exception x)
			{
				Logger.Log("Theme.SetUniqueId", x);
				throw new Exception("Theme uniqueid set failure", x);
			}
		}
		///<summary></summary>
		public void Reconcile()
		{
			Reconcile(true, true);
	  	}
		///<summary></summary>
		override public ArrayList GetAllClient()
		{
			try
			{
				ArrayList list = new ArrayList();
				foreach (DictionaryEntry pair in themeMap)
				{
					// Wallpaper is left out of the listing. It is written through set(), not
					// through Set().
					if(pair.Key.ToString() != keyWallpaper)
					{
						Hashtable item = this.Get(pair.Key.ToString());
						if(item != null)
						{
							list.Add(item);
						}
					}
				}
				return list;
			}
			catch (Exception x)
			{
				Logger.Log("Theme.GetAllClient", x);
			}
			return null;
		}
		///<summary></summary>
		public Hashtable Get(string themeType)
		{
			XmlDocument document = Utility.GetProvisioningXml("XmlThemeGet");
			// The item keeps the key the caller passed, which Set and the server use; from here on
			// themeType holds the mapped registry value name. An unmapped key throws, and Get has
			// no catch of its own.
			Hashtable item = new Hashtable();
            item[keyThemeType] = themeType;
			themeType = this.themeMap[themeType].ToString();
			// The registry value name is swapped for the background image only for the lookup.
			if(themeType == "BgImage")
			{
				themeType = "CurBgImageName";
			}
			document = Utility.Provision(document);
			foreach(XmlElement element in document.GetElementsByTagName("parm"))
			{
				string filename = element.Attributes["value"].Value;
				if(element.Attributes[keyName].Value == themeType)
				{
					item[keyFile] = filename;
					this.SetUniqueId(item);
					return item;
				}
			}
			// Returns null when no parm has a matching name, and GetAllClient then drops that
			// entry.
			return null;
		}
		///<summary></summary>
		public bool Set(Hashtable item)
		{
			try
			{
				if(!Hash.AssertRequiredKeys(item, new string[]{keyThemeType,keyFile}))
				{
					throw new Exception();
				}
				string themeType = themeMap[item[keyThemeType].ToString()].ToString();
				XmlDocument document = new XmlDocument();
				// The document is built in code, not from a template, so the parm name can be the
				// mapped theme value. The inner characteristic targets HKCU\ControlPanel\Home.
				XmlElement wapDoc = (XmlElement)document.AppendChild(document.CreateElement("wap-provisioningdoc"));
				XmlElement charSet = (XmlElement)wapDoc.AppendChild(document.CreateElement("characteristic"));
				charSet.SetAttributeNode(document.CreateAttribute(keyType)).InnerText = "Home";
				charSet = (XmlElement)charSet.AppendChild(document.CreateElement("characteristic"));
				charSet.SetAttributeNode(document.CreateAttribute(keyType)).InnerText = @"HKCU\ControlPanel\Home";
				Utility.addParm(document, charSet, themeType, item[keyFile].ToString());
				string xmlData = document.OuterXml;
				xmlData = Utility.Provision(xmlData);
				this.SetUniqueId(item);
				Hashtable message = Action.BuildAction(Theme.name, "update", item);
				Device.Action.ActionEventArgs evt = new AlvoVik.Action.ActionEventArgs(message);
				this.OnAction(evt);
				return true;
			}
			catch (Exception x)
			{
				Logger.Log("Theme.Set", x);
			}
			return false;
		}
		///<summary></summary>
		public Result set(Hashtable itemIn)
		{
			try
			{
				XmlDocument document = Utility.GetProvisioningXml("XmlWallpaperSet");
				// This reads the wallpaper key, not keyFile, and does not set a uid or raise an
				// action event.
				document.GetElementsByTagName("parm")[0].Attributes["value"].Value = (string)itemIn[Theme.keyWallpaper];
				Utility.Provision(document);
				return new Result(true);
			}
			catch (Exception x)
			{
				Logger.Log("Theme.set", x);
			}
			return new Result(false);
		}
	}
}
