/*
 * Reads speed dial entries through the native GetSpeedDial call and writes them through a
 * provisioning XML template. Get fills two 1024-character buffers for one key and builds an item
 * holding name, number and key, and GetAllClient collects keys 1 through 9. SetDevice needs key
 * and number, provisions them, stamps the ids and raises an "update" action. The created, updated
 * and set methods all route to SetDevice. SetUniqueId uses the key as the uid and a pair of name
 * and number hashes as the sync code.
 */
using System;
using Device = AlvoVik;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using AlvoVik;

namespace AlvoVik
{
	/// <summary>
	/// Module for configuring speeddial numbers.
	/// </summary>
	public class Speeddial:Module
	{
		/// <summary>Type string for the Name attribute.</summary>
		public const string keyName = "name"; 
		/// <summary>Type string for the Key attribute.</summary>
		public const string keyKey = "key";
		/// <summary>Type string for the Number attribute.</summary>
		public const string keyNumber = "number";
		/// <summary>Type string for this module.</summary>
		public const string name = "speeddial";		
		/// <summary></summary>
		[DllImport("native.dll")]
		static extern private void  GetSpeedDial(int key, StringBuilder name, StringBuilder value);
		///<summary></summary>
		override public string moduleName
		{	
			get { return name; }
		}		
		///<summary></summary>
		public void created(Hashtable item)
		{
			this.SetDevice(item);
		}
		///<summary></summary>
		public void updated(Hashtable item)
		{
			this.SetDevice(item);
		}
		///<summary></summary>
		public void destroyed(Hashtable item)
		{
		}
		///<summary></summary>
		public Result set(Hashtable item)
		{
			return new Result(this.SetDevice(item));
		}
	    ///<summary></summary>
		public bool SetDevice(Hashtable itemIn)
		{
			try
			{
				// Only key and number are checked; name is read below by cast without a check.
				if(!Hash.AssertRequiredKeys(itemIn, new string[]{keyKey,keyNumber}))
				{
					return false;
				}
				
				XmlDocument document = Utility.GetProvisioningXml("XmlSpeedDialSet");
				// The name goes into the second characteristic's type attribute, the key into the
				// first parm and the number into the second parm.
				document.GetElementsByTagName("characteristic")[1].Attributes[keyType].Value = (string)itemIn[Speeddial.keyName];
				document.GetElementsByTagName("parm")[0].Attributes["value"].Value = (string)itemIn[keyKey];
				document.GetElementsByTagName("parm")[1].Attributes["value"].Value = (string)itemIn[keyNumber];
				// The returned document is not used; a provisioning failure shows only as an
				// exception, which makes SetDevice return false.
				Utility.Provision(document);
				this.SetUniqueId(itemIn);
				Hashtable message = Action.BuildAction(Speeddial.name, "update", itemIn);
				Device.Action.ActionEventArgs evt = new AlvoVik.Action.ActionEventArgs(message);
				this.OnAction(evt);
				return true;
			}
			catch (Exception x)
			{
				Logger.Log("SpeedDial.Set", x);
			}
			return false;
		}
		///<summary></summary>
		public Result get(Hashtable itemIn)
		{
			if(!Hash.AssertRequiredKeys(itemIn, new string[]{keyKey}))
			{
				return new Result(false);
			}
			// int.Parse throws on a non-numeric key, and get has no catch, so that exception
			// reaches the caller.
			Hashtable item = this.Get(int.Parse(itemIn[keyKey].ToString()));
			if(item == null)
			{
				return new Result(false);
			}			
			return new Result(item);
		}
		///<summary></summary>
		public void SetUniqueId(Hashtable item)
		{
			try
			{
				// For key "3", name "Bob" and number "555" the uid is "3" and the sync code is the
				// hash of "Bob", a dot, then the hash of "555".
				if(Hash.AssertRequiredKeys(item, new string[]{Speeddial.keyName,Speeddial.keyKey,keyNumber}))
				{
					item[keyUid] = item[Speeddial.keyKey].ToString();
					item[keySyncCode] = item["name"].ToString().GetHashCode().ToString() + "." + 
						item[Speeddial.keyNumber].ToString().GetHashCode().ToString();
				}
				else
				{
					item[keyUid] = item[Speeddial.keyKey].ToString();
					// Without all three keys the sync code is the integer -1, not a string; a
					// missing key makes ToString above throw, which is logged and rethrown
					// wrapped.
					item[keySyncCode] = -1;
				}
			}
			catch (Exception x)
			{
				Logger.Log("SpeedDial.SetUniqueId", x);
				throw new Exception("SpeedDial uniqueid set failure", x);
			}
		}
		///<summary></summary>
		public Hashtable Get(int numberKey)
		{
			// The native call fills these buffers; if it throws, they stay empty and the item is
			// still built with an empty name and number.
			StringBuilder name = new StringBuilder(1024);
			StringBuilder number = new StringBuilder(1024);
			try
			{
				GetSpeedDial( numberKey, name, number );
			}
			catch (Exception x)
			{
				Logger.Log("SpeedDial.Get", x);
			}
			Hashtable item = new Hashtable();
			try
			{
				item[Speeddial.keyName] = name.ToString();
				item[Speeddial.keyNumber] = number.ToString();
				item[Speeddial.keyKey] = numberKey.ToString();
				Logger.Log("SpeedDial.Get " + item[Speeddial.keyKey].ToString() + " " + item[Speeddial.keyNumber].ToString());
			}
			catch (Exception x)
			{
				Logger.Log("SpeedDial.Get", x);
				// The fallback gives empty name and number, so callers still get an item carrying
				// the key.
				try
				{
					item[Speeddial.keyName] = "";
					item[Speeddial.keyNumber] = "";
					item[Speeddial.keyKey] = numberKey.ToString();
				}
				catch(Exception)
				{
					return new Hashtable();
				}
			}
			this.SetUniqueId(item);
			return item;
		}
		///<summary></summary>
		override public ArrayList GetAllClient()
		{
			try
			{
				ArrayList list = new ArrayList();
				// Each of keys 1 to 9 is added even when its entry is empty, so the list has nine
				// items unless SetUniqueId throws, which yields an empty list.
				for(int x=1; x<10; x++)
				{
					Hashtable item = this.Get(x);
					list.Add(item);
				}
				return list;
			}
			catch (Exception x)
			{
				Logger.Log("SpeedDial.GetAllClient", x);
			}
			return new ArrayList();
		}
		///<summary></summary>
		public void Reconcile()
		{
			Reconcile(true, true, true);
		}
	}
}
