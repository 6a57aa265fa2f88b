/*
 * Reads and writes the sound file set for each sound type under HKCU\ControlPanel\Sounds by
 * filling a provisioning XML template, with the static soundMap translating each sound type key
 * into its registry subkey name. Initialize must run before Get, Set or GetAllClient, since all of
 * them index soundMap. Get and Set both end with SetUniqueId, which derives the uid from the sound
 * type and the sync code from the file path, so changing the file changes only the sync code. Set
 * also writes the registry value directly and raises an "update" action, while created and updated
 * route to Set. The play method starts playback of an existing file.
 */
using System;
using Device = AlvoVik;
using System.Collections;
using System.IO;
using System.Xml;
using OpenNETCF.Diagnostics;
using OpenNETCF.Win32;

namespace AlvoVik
{
	/// <summary>
	/// Module for accessing sound settings.
	/// </summary>
	public class Sound:Module
	{
		/// <summary></summary>
		public const string keySoundType = "sound-type";
		/// <summary></summary>
		public const string name = "sound";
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
		static private Hashtable soundMap;
		///<summary></summary>
		override public bool Initialize()
		{
			try
			{
				// A second call returns false without rebuilding the map, so false means either
				// already initialized or a failure logged below.
				if(this.initialized)
				{
					return false;
				}
				soundMap = Hash.HashBuilder(Resource.soundMap);
				initialized = true;
				return true;
			}
			catch (Exception x)
			{
				Logger.Log("Sound.Initialize", x);
			}
			return false;
		}
		///<summary></summary>
		override public void Close()
		{
			initialized = false;
		}
		///<summary></summary>
		public void SetUniqueId(Hashtable item)
		{
			try
			{
				// A missing key throws here, and the catch logs and rethrows it wrapped, so
				// callers see a failure as an exception rather than as a return value.
				if(!Hash.AssertRequiredKeys(item, new string[]{keySoundType,keyFile}))
				{
					throw new Exception();
				}
				item[keyUid] = item[keySoundType].ToString().GetHashCode().ToString();
				item[keySyncCode] = item[keyFile].ToString().GetHashCode().ToString();
			}
			catch (Exception x)
			{
				Logger.Log("Sound.SetUniqueId", x);
				throw new Exception("Sound uniqueid set failure", x);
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
				// Sound types whose Get returns null are left out, but any exception thrown in the
				// loop makes the method return null instead of a partial list.
				foreach (DictionaryEntry pair in soundMap)
				{
					Hashtable item = this.Get(pair.Key.ToString());
					if(item != null)
					{
						list.Add(item);
					}
				}
				return list;
			}
			catch (Exception x)
			{
				Logger.Log("Sound.GetAllClient", x);
			}
			return null;
		}
		///<summary></summary>
		public Hashtable Get(string soundName)
		{
			Hashtable item = new Hashtable();
			try
			{
				// An unmapped soundName yields null from the Hashtable, ToString then throws, and
				// Get logs it and returns null.
				string mapEntry = soundMap[soundName].ToString();
				string reg = @"HKCU\ControlPanel\Sounds\" + mapEntry;
				XmlDocument document = Utility.GetProvisioningXml("XmlSoundGet");
				// The template's second characteristic element receives the registry path in its
				// type attribute.
				document.GetElementsByTagName("characteristic")[1].Attributes[keyType].Value = reg;
                document = Utility.Provision(document);
                item[keySoundType] = soundName;
                // If the provisioned result has no first parm with a value attribute, the file is
                // recorded as an empty string, so the sound type is still returned.
                try
                {
                    item[keyFile] = document.GetElementsByTagName("parm")[0].Attributes["value"].Value;
                }
                catch (Exception)
                {
                    item[keyFile] = "";
                }
				// If SetUniqueId throws, the catch below makes Get return null.
				this.SetUniqueId(item);
				return item;
			}
			catch (Exception x)
			{
				Logger.Log("Sound.Get " + soundName, x);
			}
			return null;
		}
		///<summary></summary>
		public bool Set(Hashtable item)
		{
			try
			{
				if(!Hash.AssertRequiredKeys(item, new string[]{keySoundType,keyFile}))
				{
					throw new Exception();
				}
				string mapEntry = soundMap[item[keySoundType].ToString()].ToString();
				string reg = @"HKCU\ControlPanel\Sounds\" + mapEntry;
				XmlDocument document = Utility.GetProvisioningXml("XmlSoundSet");
				document.GetElementsByTagName("characteristic")[1].Attributes[keyType].Value = reg;
				document.GetElementsByTagName("parm")[0].Attributes["value"].Value =
					item[keyFile].ToString();
				document = Utility.Provision(document);

                // If the subkey does not exist, the direct write is skipped without error, and
                // only the provisioning result applies.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("ControlPanel\\Sounds\\" + mapEntry, true);
                if (key != null)
                {
                    key.SetValue("Sound", item[keyFile].ToString());
                    key.Close();
                }
				this.SetUniqueId(item);
				// The action is raised only after both writes and the id stamp, so listeners
				// receive the item with uid and sync code set.
				Hashtable message = Action.BuildAction(Sound.name, "update", item);
				Device.Action.ActionEventArgs evt = new AlvoVik.Action.ActionEventArgs(message);
				this.OnAction(evt);
				return true;
			}
			catch (Exception x)
			{
				Logger.Log("Sound.Set", x);
			}
			return false;
		}
		///<summary></summary>
		public Result play(Hashtable item)
		{
			Hashtable response = new Hashtable();
			try
			{
                // A missing file entry casts to null, and File.Exists returns false for null, so
                // it ends as "File not found".
                if (System.IO.File.Exists((string)item[keyFile]))
				{
                    Logger.Log("playing " + item[keyFile].ToString());
					// The extension check is case-sensitive, so "a.WAV" goes to wmplayer instead.
					if(item[Sound.keyFile].ToString().EndsWith(".wav"))
					{
                        AudioPlayer player = new AudioPlayer(item[keyFile].ToString());
						player.Play();
					}
					else
					{
                        // The path is wrapped in quotes so a path containing spaces reaches the
                        // player as one argument.
                        Process.Start("\\Windows\\wmplayer.exe", "\"" + item[keyFile].ToString() + "\"");
					}
				}
				else
				{
					return new Result(false, "File not found");
				}
			}
			catch (Exception x)
			{
				Logger.Log("Sound.Play exception: ", x);
				return new Result(false, x.ToString());
			}
			return new Result(true);
		}
	}
}
