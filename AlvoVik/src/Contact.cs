/*
 * Keeps the device's Pocket Outlook contacts in step with a server, in both directions. Server
 * records arrive as nested Hashtables and are written onto device contacts by set and
 * RecurseProperties, using field maps that Initialize loads; Initialize must run first, because
 * the maps, the sync cache and the picture signal start unset. Device contacts go back out as
 * Hashtables built by BuildParameters, stamped with a sync code and raised as create, update or
 * destroy actions through OnAction. Outlook change notifications reach HandleNotification through
 * a message filter, and ignoreThisId, destroyedCache and syncCache keep the device's own writes
 * from being echoed back. Reconcile matches every device and server record, while pictures move
 * separately through a download signal and image hashes kept in a custom property.
 */
using System;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;

// Pocket Outlook
using Microsoft.WindowsMobile.PocketOutlook;

using OpenNETCF.Windows.Forms;

namespace AlvoVik
{
	public class Contact : Module
	{
		/// <summary>
		/// Names of values that Reconcile and set read from server records and write as custom
		/// contact properties. The remote picture hash holds "server" while a download is pending,
		/// "device" to force a re-upload, or otherwise the hash of the last picture uploaded or
		/// downloaded.
		/// </summary>
		public const string keySyncDirection = "direction";
		public const string keyPicture = "src";
		public const string keyPictureHash = "picture-hash";
		public const string keyRemotePictureHash = "remote-picture-hash";
		public const string keyPrilevioId = "prilevio-id";
		public const string keyForm = "form";
		public const string serverPicture = "server";
		public const string devicePicture = "device";
		public const string name = "contact";
		/// <summary>
		/// Path prefix for downloaded pictures; DownloadPicture appends the tick count, the item id
		/// and ".jpg" to it.
		/// </summary>
		public const string tempContactPictureFile = "\\temp\\dw";

		/// <summary>
		/// Used only by Initialize to read the handle of the window that currently holds mouse
		/// capture.
		/// </summary>
		[DllImport("coredll", EntryPoint = "GetCapture")]
		private static extern IntPtr GetCapture();

		/// <summary>
		/// Takes the window handle that will receive the PIM item messages the MessageFilter passes
		/// to HandleNotification.
		/// </summary>
		[DllImport("native.dll", EntryPoint = "RegisterForOutlookNotifications")]
		private static extern int RegisterForOutlookNotifications(IntPtr hwnd);

		/// <summary>
		/// Matches HandleNotification's signature so the message filter can pass it the message
		/// code and both object ids.
		/// </summary>
		public delegate void OutlookNotificationDelegate(int Message, IntPtr ItemOID, IntPtr DatabaseOID);

		public Contact()
		{
		}

		public override string moduleName
		{
			get
			{
				return name;
			}
		}

		/// <summary>
		/// Handles a server-side create: removing the uid makes set skip the modify branch and add
		/// a new device contact.
		/// </summary>
		public void created(Hashtable item)
		{
			if (item.ContainsKey(keyUid))
            {
				item.Remove(keyUid);
			}

            @set(item);
        }

		/// <summary>
		/// Handles a server-side update. With a uid, notes-data is nulled before set writes the
		/// record, and Update then sends the device's view back if it differs from the sync cache.
		/// Without a uid, the server id in keyId is looked up in idToUniqueId, which only Reconcile
		/// fills, to find the device item.
		/// </summary>
		public void updated(Hashtable item)
		{
            try
            {
                if (item.ContainsKey(keyUid) && item[keyUid] != null && item[keyUid].ToString().Length > 0)
                {
                    if (item.ContainsKey("notes-data"))
                    {
                        item["notes-data"] = null;
                    }

                    @set(item);

                    Update(Int32.Parse(item[keyUid].ToString()));
                }
                else
                {
                    String uid = idToUniqueId[item[keyId].ToString()].ToString();

                    if (uid != null)
                    {
                        item[keyUid] = uid;
                        @set(item);

                        Update(Int32.Parse(item[keyUid].ToString()));
                    }

                    Logger.Log("Contact.updated no uid for update");
                }

            }
            catch (Exception e)
            {
                Logger.Log("Contact.updated", e);
            }
        }

		/// <summary>
		/// Number of contacts currently stored on the device.
		/// </summary>
		public static int DeviceCount()
		{
			return State.outlook.Contacts.Items.Count;
		}

		/// <summary>
		/// Unlinks every device contact from the server by blanking prilevio-id and setting the
		/// picture hash to "device", so the next UploadPicture with onlyIfChanged sends the picture
		/// again. Each property is tried separately, so a failure on one still lets the other
		/// change, and Update runs only when something changed.
		/// </summary>
		public static void ClearPrilevioIds()
		{
            try
            {
                Logger.Log("ClearPrilevioIds begin");

                Contact.NotificationsOn = false;

                int count = State.outlook.Contacts.Items.Count;

                for (int i = 0; i < count; i++)
                {
                    Microsoft.WindowsMobile.PocketOutlook.Contact contact = State.outlook.Contacts.Items[i];
                    bool itemChanged = false;

                    try
                    {
                        if (contact.Properties.Contains(keyPrilevioId) && contact.Properties[keyPrilevioId] != null)
                        {
                            contact.Properties[keyPrilevioId] = "";
                            itemChanged = true;
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (contact.Properties.Contains(keyRemotePictureHash) && contact.Properties[keyRemotePictureHash] != null)
                        {
                            contact.Properties[keyRemotePictureHash] = devicePicture;
                            itemChanged = true;
                        }
                    }
                    catch
                    {
                    }

                    if (itemChanged)
                    {
                        contact.Update();
                    }

                    // A 1 ms sleep after each contact yields the thread during this long loop; the
                    // same pattern recurs through the file.
                    System.Threading.Thread.Sleep(1);
                }

                Logger.Log("Contact.ClearPrilevioIds success");
            }
            catch(Exception e)
            {
                Logger.Log("Contact.ClearPrilevioIds", e);
            }
        }

		public static void DeleteEmptyContacts()
		{
			DeleteAllContacts(true);
		}

		/// <summary>
		/// With onlyEmpty false, every contact is removed in one call. Any failure is only logged,
		/// so callers cannot tell whether the deletion finished.
		/// </summary>
		public static void DeleteAllContacts(bool onlyEmpty)
		{
			try
			{
				// Disable notifications so that we do not find out about the contact's
				// deletion
				Contact.NotificationsOn = false;

				Logger.Log("Contact.DeleteAllContacts");

				if (onlyEmpty)
				{
					// An empty contact has no text in any field that syncs with the server.
					for (int i = State.outlook.Contacts.Items.Count - 1; i >= 0; i--)
					{
						Microsoft.WindowsMobile.PocketOutlook.Contact contact = State.outlook.Contacts.Items[i];
						bool empty = true;
						// Reflection checks only string properties whose names are client keys in
						// clientToServerFieldMap, so this needs Initialize to have loaded the map;
						// non-string fields never make a contact count as non-empty.
						foreach (System.Reflection.PropertyInfo p in contact.GetType().GetProperties())
							if (clientToServerFieldMap.ContainsKey(p.Name) && p.PropertyType == typeof(string) && !string.IsNullOrEmpty((string)p.GetValue(contact, null)))
								empty = false;
						if (empty)
							contact.Delete();
					}
					return;
				}

				// Bulk delete rather than enumerating and deleting one at a time.
				State.outlook.Contacts.Items.Clear();
			}
			catch (Exception e)
			{
				Logger.Log("Contact.DeleteAllContacts", e);
			}
		}

		/// <summary>
		/// Writes a server list across numbered device fields. The first item goes to key and each
		/// later item to a name built from key and a counter. For "HomeTelephoneNumber" and three
		/// items the keys are HomeTelephoneNumber, Home2TelephoneNumber and Home3TelephoneNumber;
		/// "Email1Address" leads to "Email2Address". A home fax list continues into
		/// BusinessFaxNumber and a business fax list into HomeFaxNumber.
		/// </summary>
		private void SetArrayFields(Microsoft.WindowsMobile.PocketOutlook.Contact theContact, string key, ArrayList list)
		{
			int arrayCounter = 1;
			String curKey = key;
			foreach (string item in list)
			{
				try
				{
					// Null or empty items write nothing but still use up a numbered slot, so
					// positions in the list stay tied to field numbers.
					if (item != null) {
						if (item.Length > 0) {
                            theContact.Properties[curKey] = item;
						}
					}
				}
				catch (Exception)
				{
					// The first property write that throws stops the whole list, leaving later
					// fields as they were.
					return;
				}

				arrayCounter++;

				if (key.StartsWith("HomeTelephone"))
				{
					// The counter is always inserted into the original key, not curKey, so only
					// the number changes from one step to the next.
					curKey = key.Insert("Home".Length, arrayCounter.ToString());
				}

				if (key.StartsWith("BusinessTelephone"))
				{
					curKey = key.Insert("Business".Length, arrayCounter.ToString());
				}

				if (key.StartsWith("Email1Address"))
				{
					curKey = key.Replace("Email1", "Email" + arrayCounter.ToString());
				}

				if (key.StartsWith("HomeFax"))
				{
					curKey = "BusinessFaxNumber";
				}

				if (key.StartsWith("BusinessFax"))
				{
					curKey = "HomeFaxNumber";
				}
			}
		}

		/// <summary>
		/// Copies one server record onto a device contact. Nested Hashtables recurse with a dotted
		/// prefix, so {"a":{"b":x}} is looked up as "a.b". Lists are looked up under the array form
		/// "]b" or "a.]b" and handed to SetArrayFields. Any exception ends the walk and is only
		/// logged, so the contact that is returned may be partly written.
		/// </summary>
		public Microsoft.WindowsMobile.PocketOutlook.Contact RecurseProperties(Hashtable item, string parent, Microsoft.WindowsMobile.PocketOutlook.Contact contact)
		{
			try
			{
				/*
				 * recurse over all nodes (top level scalar values, embedded arrays (arrays inside hash), arrays (hash item)
				 */
				foreach (System.Collections.DictionaryEntry entry in item)
				{
					if (entry.Value != null)
					{

						string key = entry.Key.ToString();
						// The "]" form is how field map entries mark server fields that hold a
						// list rather than one value.
						string arrayKey = "]" + entry.Key.ToString();

						if (parent != null)
						{
							key = parent + "." + key;
							arrayKey = parent + ".]" + entry.Key.ToString();
						}

						// A nested table also reaches the scalar branch below, but that branch
						// only acts when the map has an entry for its dotted path.
						if (entry.Value is Hashtable)
						{
							RecurseProperties((Hashtable)entry.Value, key, contact);
						}

						if (entry.Value is ArrayList && serverToClientFieldMap.Contains(arrayKey))
						{
							ArrayList array = (ArrayList)entry.Value;
							string clientKey = serverToClientFieldMap[arrayKey].ToString();

							SetArrayFields(contact, clientKey, array);

						}
						else
						{

							if (serverToClientFieldMap.Contains(key))
							{
								string clientKey = serverToClientFieldMap[key].ToString();

								// The device assigns ItemId itself, so a server value for it is
								// ignored.
								if (clientKey == "ItemId")
								{
									continue;
								}

								if (clientKey == keyPrilevioId)
								{
                                    // prilevio-id is written here and, being neither a date nor
                                    // Picture, is written again as a string by the branch below.
                                    contact.Properties[clientKey] = entry.Value.ToString();
								}

								// Pictures arrive as URLs and are fetched by DownloadPicture,
								// never written directly.
								if (clientKey != "Picture")
								{
									// Date fields are parsed from the server string. A value that
									// cannot be parsed leaves the field cleared, and the other
									// fields are still set.
									if (contact.Properties[clientKey] is DateTime || clientKey == "Birthday" || clientKey == "Anniversary")
									{
										DateTime date;
										if (DateTime.TryParse(entry.Value.ToString(), out date))
                                        contact.Properties[clientKey] = date;
									}
									else
                                        if (entry.Value == null)
                                        {
                                            contact.Properties[clientKey] = null;
                                        }
                                        else
                                        {
                                            contact.Properties[clientKey] = entry.Value.ToString();
                                        }
								}

							}

							// Handles a scalar server value under a list-style key by storing it
							// as one string in the mapped field.
							if (serverToClientFieldMap.Contains(arrayKey))
							{

								string clientKey = serverToClientFieldMap[arrayKey].ToString();
                                contact.Properties[clientKey] = entry.Value.ToString();
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.Log("Contact.RecurseProperties", e);
			}

			return contact;
		}

		/// <summary>
		/// Fetches one server record by unique id. The XML is parsed, the "contacts" node is turned
		/// into a list, and the first entry is returned. A null reply returns null, and an empty
		/// list or a parse error is logged and also returns null.
		/// </summary>
		public Hashtable Read(String uniqueId)
		{
			try
			{
				Hashtable parameters = new Hashtable();
				parameters["unique_ids"] = uniqueId;

				String xml = QueryServer(name, parameters);

				if (xml != null)
				{
					Hashtable dataHash = Hash.FromXml(xml);
					Hashtable resultHash = (Hashtable)dataHash["contacts"];
					ArrayList array = Hash.MakeArray(resultHash);

					return (Hashtable)array[0];
				}
			}
			catch (Exception e)
			{
				Logger.Log("Contact.Read", e);
			}

			return null;
		}


        /// <summary>
        /// Sets every mapped device property except Body to null through reflection, so server
        /// fields that are missing from the next record end up cleared. Properties that refuse null
        /// are skipped one by one.
        /// </summary>
        public void ClearPrilevioContactProperties(Object record)
        {
            try
            {
                System.Reflection.PropertyInfo[] props = record.GetType().GetProperties();
                System.Reflection.PropertyInfo p = null;

                for (int i = 0; i < props.Length; i++)
                {
                    p = props[i];

                    if (clientToServerFieldMap.ContainsKey(p.Name) && p.Name != "Body")
                    {
                        try
                        {
                            p.SetValue(record, null, null);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log("ClearPrilevioContactProperties", e);
            }
        }

        /// <summary>
        /// Writes a server record to the device. With a non-empty uid the existing contact is
        /// cleared, refilled, given a FileAs and saved, and its sync parameters are cached. Without
        /// a uid a new contact is added, cached with the sync code "nothing", and linked to the
        /// server id in keyId through Update. A URL picture is then downloaded. Any failure returns
        /// Result(false), and finally always clears ignoreThisId.
        /// </summary>
        public Result @set(Hashtable item)
        {
            try
            {
                Microsoft.WindowsMobile.PocketOutlook.Contact theContact = null;

                if (item.Contains(keyUid) && item[keyUid].ToString() != "")
                {
                    int uid = Int32.Parse(item[keyUid].ToString());
                    // Setting ignoreThisId stops HandleNotification from sending this contact's
                    // own change notifications back to the server.
                    ignoreThisId = uid;

                    // GetContact throws rather than returning null, so a bad uid goes to the catch
                    // and returns failure instead of creating a new contact.
                    theContact = GetContact(uid);

                    if (theContact != null)
                    {
                        Logger.Log("Contact.set about to modify existing contact");

                        // Modify
                        lock (theContact)
                        {
                            ClearPrilevioContactProperties(theContact);
                            theContact = RecurseProperties(item, null, theContact);

                            FixFileAs(theContact);

                            theContact.Update();
                        }

                        // Check for images and get them now
                        if (item.ContainsKey(keyPicture) && item[keyPicture].ToString().StartsWith("http://"))
                        {
                            DownloadPicture(theContact, item[keyPicture].ToString());
                        }

                        Hashtable parameters = BuildParameters(theContact);
                        // Caching the freshly built parameters lets a later Update find an exact
                        // match and send nothing for this server-originated change.
                        syncCache.Add(parameters);

                        return new Result(true);
                    }
                }

                Logger.Log("Contact.set about to create a new contact");
                // A new contact resets destroyedCache so that deleting any id later is not taken
                // as a repeat.
                destroyedCache = 0;

                // Create
                theContact = new Microsoft.WindowsMobile.PocketOutlook.Contact();

                lock (theContact)
                {
                    theContact = RecurseProperties(item, null, theContact);
                    FixFileAs(theContact);

                    // -1 makes HandleNotification drop every notification while the contact is
                    // being added, before its id is known; once it is known, only that id is
                    // ignored.
                    ignoreThisId = -1;
                    State.outlook.Contacts.Items.Add(theContact);
                    ignoreThisId = Int32.Parse(theContact.ItemId.ToString());

                    theContact.Update();
                }

                System.Threading.Thread.Sleep(1);

                // Synccode
                Hashtable syncItem = new Hashtable();
                syncItem[Module.keyUid] = theContact.ItemId.ToString();
                // The sync code "nothing" will not match a real check value, so the cached entry
                // marks the contact without letting it pass as an exact match.
                syncItem[Module.keySyncCode] = "nothing";
                syncCache.Add(syncItem);

                //need to save the data about the data
                if (item.Contains(keyId))
                {
                    int uniqueId = Int32.Parse(item[keyId].ToString());

                    // Passing the server id makes Update send it with the device uid so the server
                    // can link the two records.
                    Update(Int32.Parse(theContact.ItemId.ToString()), uniqueId);
                }

                // Reloads the stored contact by id before the picture download, which attaches the
                // picture to it.
                theContact = GetContact(Int32.Parse(theContact.ItemId.ToString()));

                if (item.ContainsKey(keyPicture) && item[keyPicture].ToString().StartsWith("http://"))
                {
                    DownloadPicture(theContact, item[keyPicture].ToString());
                }
            }
            catch (Exception e)
            {
                Logger.Log("Contact.set", e);
                return new Result(false);
            }
            finally
            {
                System.Threading.Thread.Sleep(1);
                ignoreThisId = 0;
            }

            return new Result(true);
        }


		/// <summary>
		/// Fills FileAs only when it is empty, as "First Last" or whichever name exists. FirstName
		/// "Ana" with an empty LastName gives "Ana", and with both empty the result stays "".
		/// </summary>
		private void FixFileAs(Microsoft.WindowsMobile.PocketOutlook.Contact contact){
			if(contact.FileAs == null || contact.FileAs == ""){
				string fileAs = "";
				
				if(contact.FirstName != null && contact.FirstName != ""){
					fileAs = contact.FirstName;
				}

				if(contact.LastName != null && contact.LastName != ""){
					if(fileAs.Length > 0){
						fileAs += " ";
					}
					fileAs += contact.LastName;
				}

				contact.FileAs = fileAs;
			}
		}

		/// <summary>
		/// Fetches a batch of server records by comma-separated server ids, or by unique ids when
		/// itsReallyAnUid is set. Each one becomes a new device contact, and one "update" action
		/// then carries the uid, server id and sync code of every contact created so the server can
		/// link them. A failing record is logged and skipped. A stop request or any outer failure
		/// is logged and rethrown as a plain Exception, which callers must catch.
		/// </summary>
		public void SetFromServer(string serverId, bool itsReallyAnUid)
		{
			try
			{
				Hashtable parameters = new Hashtable();
				if (itsReallyAnUid)
				{
					parameters["unique-ids"] = serverId;
				}
				else
				{
					parameters["ids"] = serverId;
				}
				
				string xml = Module.QueryServer(name, parameters);

				if (xml == null)
				{
					return;
				}

				// Only logs; the import still runs with notifications on.
				if (Contact.NotificationsOn) {
					Logger.Log("Contact.SetFromServer called while NotificationsOn == true", Logger.DebugLevel.Error);
				}

				Hashtable dataHash = Hash.FromXml(xml);
				ArrayList parameterList = Hash.GetParameters(dataHash);
				ArrayList ActionSyncRecords = new ArrayList();

				Contact.destroyedCache = 0;

				foreach (Hashtable item in parameterList)
				{
					if (State.stopSyncing)
					{
						// Throwing here skips the final update action, so contacts already added
						// in this batch are not reported to the server by this call.
						throw new System.Exception("stopsyncing");
					}

					try{
						Microsoft.WindowsMobile.PocketOutlook.Contact contact = State.outlook.Contacts.Items.AddNew();
						
						// Holding the items collection's monitor while the contact is written and
						// read back also blocks GetContact, which locks the same object.
						lock (State.outlook.Contacts.Items) {
							lock (contact) {
								// Modify
								RecurseProperties(item, null, contact);

								FixFileAs(contact);

								contact.Update();

								int idInt = Int32.Parse(contact.ItemId.ToString());

								// ignoreThisId is set only after Update has saved the contact, and
								// it stays set until finally clears it.
								ignoreThisId = idInt;

								Thread.Sleep(1);

								Hashtable Parameters = BuildParameters(contact);
		
								Hashtable SyncRecord = new Hashtable();
								SyncRecord[Module.keyUid] = Parameters[Module.keyUid].ToString();
								SyncRecord[Module.keyId] = item[Module.keyId].ToString();
								SyncRecord[Module.keySyncCode] = Parameters[Module.keySyncCode].ToString();
								
								ActionSyncRecords.Add(SyncRecord);
							}
						}

						if (item.ContainsKey(keyPicture) && item[keyPicture].ToString().StartsWith("http://"))
						{
							DownloadPicture(contact, item[keyPicture].ToString());
						}
					}
					catch(Exception e){
						Logger.Log("Contact.SetFromServer inner", e);
					}
				}

				Hashtable action = Action.BuildAction(name, "update", ActionSyncRecords);
				Action.ActionEventArgs eventArgs = new Action.ActionEventArgs(action);
				OnAction(eventArgs);
			}
			catch (Exception e)
			{
				Logger.Log("Contact.SetFromServer", e);
				throw new Exception();
			}
			finally{
                ignoreThisId = 0;
            }
		}

		/// <summary>
		/// Full two-way pass. First every device contact is compared with serverData, which is
		/// keyed by device item id and holds the server's sync code; a matched contact is updated
		/// on the server only when the codes differ, and its picture is downloaded or uploaded.
		/// Then the server ids in deviceData are linked to device contacts through idToUniqueId or
		/// imported in batches of 20. Last, every device id still left in serverData is read from
		/// the server and created on the device. Errors add to SyncErrorCount and reset progress.
		/// </summary>
		public void Reconcile()
		{
			try
			{
				Logger.Log("Contact.SyncAll start");
				// Notifications stay off for the whole pass so the many device writes do not
				// trigger Create or Update; nothing here turns them back on.
				Contact.NotificationsOn = false;

				Hashtable serverData = null;
				Hashtable deviceData = null;

				if (!GetServerData(out serverData, out deviceData, moduleName, keySyncCode))
				{
					return;
				}

				// The sync time is recorded before any work is done, so it is set even if the pass
				// stops early.
				Utility.SetSyncTime(name, DateTime.Now);

				ArrayList NewDeviceRecords = new ArrayList();
				ArrayList NewPhotos = new ArrayList();

				int numContacts = State.outlook.Contacts.Items.Count;
				if (numContacts > 0)
				{
					for (int i = 0; i < numContacts; i++)
					{
						if (State.stopSyncing)
						{
							return;
						}

						Microsoft.WindowsMobile.PocketOutlook.Contact contact = State.outlook.Contacts.Items[i];

                        try
                        {
                            if (contact.Properties.Contains(keyPrilevioId) && contact.Properties[keyPrilevioId] != null)
                            {
                                // Builds the server-id to device-id map that the deviceData phase
                                // and updated rely on.
                                idToUniqueId[contact.Properties[keyPrilevioId].ToString()] = contact.ItemId.ToString();
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Log("idToUniqueId failure", e);
                        }

						Thread.Sleep(1);

						if (serverData.ContainsKey(contact.ItemId.ToString()))
						{
							Hashtable deviceRecord = BuildParameters(contact);

							bool needsUpdate = true;

                            bool bAttemptedLinkByPrilevioIdFromServer = false;

							// An empty server code for a known device id is treated as a contact
							// that was never linked; the server id in its prilevio-id is queued in
							// deviceData so the later phase links it.
							if (serverData[contact.ItemId.ToString()] == null || serverData[contact.ItemId.ToString()].ToString().Length == 0)
							{
                                bAttemptedLinkByPrilevioIdFromServer = true;
                            }

							if (bAttemptedLinkByPrilevioIdFromServer)
							{
								needsUpdate = true;
							}
							else
							{
								string serverSyncCode = serverData[contact.ItemId.ToString()].ToString();
								string deviceSyncCode = deviceRecord[Module.keySyncCode].ToString();

								needsUpdate = serverSyncCode != deviceSyncCode;
							}

							// This deals with picture URL to picture blob conversion
							if (contact.Properties[keyRemotePictureHash] != null && contact.Properties[keyRemotePictureHash].ToString() == serverPicture)
							{
								Logger.Log("Contact.reconcile picturehash = server");

								// Get the contact info from the server and download its picture
								Hashtable serverItem = Read(contact.ItemId.ToString());

								if (serverItem != null && serverItem.ContainsKey(keyPicture) && serverItem[keyPicture].ToString().StartsWith("http://"))
								{
									DownloadPicture(contact, serverItem[keyPicture].ToString());
								}
							}
							else
                                if (!UploadPicture(contact, true))
							{
								State.SyncErrorCount++;
							}

							if (bAttemptedLinkByPrilevioIdFromServer)
							{
								try
								{
                                    // This contact exists on the device but has never been linked
									deviceData.Add(contact.Properties[keyPrilevioId].ToString(), null);
								}
								catch (Exception e)
								{
									Logger.Log("Contact.changed on server ", e);
								}
							}
							else if (needsUpdate)
							{
								Update(Int32.Parse(contact.ItemId.ToString()));
							}

							// Removing matched ids leaves serverData holding only records that
							// have no device contact, and those are created in the last phase.
							serverData.Remove(contact.ItemId.ToString());
						}
						else
                        {
                             // A contact that already has a prilevio-id but no server entry is
                             // left alone instead of being sent as new.
                             try
                             {
                                 if (contact.Properties[keyPrilevioId] != null)
                                 {
                                     continue;
                                 }
                             }
                             catch { }

							Hashtable SyncRecord = BuildParameters(contact);
							NewDeviceRecords.Add(SyncRecord);

							if(contact.Picture != null){
								NewPhotos.Add(contact);
							}
						}
                    }

					if (NewDeviceRecords != null && NewDeviceRecords.Count > 0)
					{
						ArrayList Chunks = Utility.ChunkItems(NewDeviceRecords);

						// The loop relies on ChunkItems returning null once NewDeviceRecords is
						// used up, and each chunk goes out as a separate create action.
						while (Chunks != null)
						{
							if (State.stopSyncing)
							{
								return;
							}

							Hashtable action = Action.BuildAction(moduleName, "create", Chunks);
							Action.ActionEventArgs eventArgs = new Action.ActionEventArgs(action);
							OnAction(eventArgs);

							Chunks = Utility.ChunkItems(NewDeviceRecords);

							Thread.Sleep(1);
						}
					}

					// Pictures go after the create actions so each upload names a contact the
					// server has already been told about.
					foreach (Microsoft.WindowsMobile.PocketOutlook.Contact theContact in NewPhotos)
					{
						UploadPicture(theContact, false);
					}
				}

				string notInServerIds = "";

				Thread.Sleep(1);
				int idCount = 0;
				// deviceData keys are server ids. An id already mapped to a device contact is
				// linked with Update; the rest are imported with SetFromServer.
				foreach (DictionaryEntry serverId in deviceData)
				{
					if (State.stopSyncing)
					{
						throw new Exception("stop syncing");
					}

					// See if the device object exists in our uid <-> pim map
					if (idToUniqueId.Contains(serverId.Key.ToString()))
					{
						int contactId = Int32.Parse(idToUniqueId[serverId.Key.ToString()].ToString());
						Update(contactId, Int32.Parse(serverId.Key.ToString()));

					}
					else
					{
						if (notInServerIds.Length > 0)
						{
							notInServerIds += ",";
						}
						notInServerIds += serverId.Key.ToString();
						// Sends a batch every 20 ids: 45 unmatched ids go out as 20 and 20 here,
						// and the last 5 after the loop.
						if ((idCount += 1) >= 20)
						{
							SetFromServer(notInServerIds, false);
							if (State.ResyncProgressMax != -1)
							{
								State.SyncProgress += 20;
							}

							idCount = 0;
							notInServerIds = "";
						}
					}
				}

				if (notInServerIds != "")
				{
					SetFromServer(notInServerIds, false);
				}

				// Progress is reset before the downloads, so this phase reports no progress.
				State.ResyncProgressMax = -1;
				State.SyncProgress = 1;

				Logger.Log("Contact.Reconcile about to download " + serverData.Count.ToString() + "contacts.");

				foreach (DictionaryEntry uidOnServer in serverData)
				{
					if (State.stopSyncing)
					{
						return;
					}

					Hashtable DoMoData = Read(uidOnServer.Key.ToString());

					if (DoMoData == null)
					{
						continue;
					}

					if (!DoMoData.ContainsKey(keyUid))
					{
						Logger.Log("Contact.Reconcile expected uid key", Logger.DebugLevel.Error);
					}
					else
					{
						// Removing the uid makes set create a new contact rather than look for one
						// with that id.
						DoMoData.Remove(keyUid);
					}

					set(DoMoData);
				}
			}
			catch (Exception e)
			{
				State.SyncErrorCount++;
				State.ResyncProgressMax = -1;
				State.SyncProgress = 1;
				Logger.Log("Contact.SyncAll", e);

			}
			finally{
                ignoreThisId = 0;
            }

			Logger.Log("Contact.SyncAll stop");
		}

		/// <summary>
		/// Marks the contact as awaiting a server picture, starts the download to a temporary file
		/// such as "\temp\dw&lt;ticks&gt;42.jpg" for item 42, and waits up to 10 s for the signal
		/// that EndPictureDownload sets. The handle is auto-reset and starts signalled, so the
		/// first wait after Initialize returns at once. A timeout is not reported to the caller.
		/// </summary>
		private void DownloadPicture(Microsoft.WindowsMobile.PocketOutlook.Contact theContact, string theUrl)
		{

			try
			{
				Logger.Log("Queing contact picture download for " + theContact.ToString() + " url: " + theUrl);
				Thread.Sleep(1);

                // mark the picture as coming from the server
                // until this download is done
                lock (theContact)
                {
                    theContact.Properties[keyRemotePictureHash] = serverPicture;
                    theContact.Update();
                }


				Hashtable fileDownloadParms = new Hashtable();
				fileDownloadParms[keyFile] = tempContactPictureFile + DateTime.Now.Ticks.ToString() + theContact.ItemId.ToString() + ".jpg";
				fileDownloadParms[keyUrl] = theUrl;
				// Only the item id is passed, so PictureDownloaded reloads the contact with
				// GetContact.
				fileDownloadParms["theContact"] = theContact.ItemId.ToString();

				Logger.Log("Download Picture params: " + theContact.ToString() + " " + fileDownloadParms["theContact"].ToString());
				fileDownloadParms["delegate"] = new FileDownloadCompleteDelegate(PictureDownloaded);

				File.download(fileDownloadParms);

				ContactPhotoDownloadedSignal.WaitOne(10000, false);
			}
			catch (Exception e)
			{
				Logger.Log("Contact.DownloadContactPicture", e);
			}
		}


		/// <summary>
		/// Completion callback for File.download. On success it loads the contact, takes four
		/// monitors, sets the picture from the file and deletes the file after 300 ms. A failed
		/// download only adds to SyncErrorCount, so the "server" marker stays and Reconcile tries
		/// the download again.
		/// </summary>
		private void PictureDownloaded(Hashtable item, bool success)
		{
			Microsoft.WindowsMobile.PocketOutlook.Contact contact = null;
			try
			{
				if (success)
				{
					Thread.Sleep(1);
					Logger.Log("ContactPictureDownloaded for...");

					contact = GetContact(Int32.Parse(item["theContact"].ToString()));

					// These four monitors are held across SetPicture and are released in
					// DevicePictureChanged. That handler exits them in a different order, and
					// runs only when PictureChanged fires; otherwise they are released below.
					Monitor.Enter(contact);
					Monitor.Enter(State.outlook.Contacts.Items);
					Monitor.Enter(pictureLock);
					Monitor.Enter(State.outlook);

					Logger.Log("..." + contact.ToString() + " " + item["theContact"].ToString());

					FileInfo fi = new FileInfo((string)item[keyFile]);
					Logger.Log("contact picture file is " + (string)item[keyFile] + " size = " + fi.Length.ToString());

					// The handler must be attached before SetPicture so that the resulting change
					// reaches DevicePictureChanged, which releases the monitors.
					contact.PictureChanged += new EventHandler(DevicePictureChanged);
					contact.SetPicture((string)item[keyFile]);

					Thread.Sleep(300);
					System.IO.File.Delete((string)item[keyFile]);
				}
				else
				{
					State.SyncErrorCount++;
				}
			}
			catch (Exception e)
			{
				State.SyncErrorCount++;
				Logger.Log("ContactPictureDownloaded", e);

				try
				{
					// The temporary file is removed on failure too, so failed downloads leave no
					// files behind.
					System.IO.File.Delete((string)item[keyFile]);
				}
				catch { }
			}

			// SetPicture threw, or raised no PictureChanged: the handler did not release the
			// monitors or signal DownloadPicture's waiter, so that is done here.
			if (contact != null && Monitor.IsEntered(pictureLock))
				EndPictureDownload(contact);
		}

		/// <summary>
		/// Releases the monitors PictureDownloaded took, drops the handler and wakes DownloadPicture's
		/// waiter.
		/// </summary>
		private void EndPictureDownload(Microsoft.WindowsMobile.PocketOutlook.Contact contact)
		{
			Monitor.Exit(contact);
			Monitor.Exit(State.outlook);
			Monitor.Exit(pictureLock);
			Monitor.Exit(State.outlook.Contacts.Items);

			contact.PictureChanged -= new EventHandler(DevicePictureChanged);

			ContactPhotoDownloadedSignal.Set();
		}

		/// <summary>
		/// Raised by SetPicture. It stores the new picture's hash as the remote picture hash, so
		/// UploadPicture later finds the hashes equal and does not send back a picture that came
		/// from the server. It also caches the contact's parameters so Update sees no change, and
		/// its finally always ends the download.
		/// </summary>
		private void DevicePictureChanged(object sender, EventArgs e)
		{
			try
			{
				Microsoft.WindowsMobile.PocketOutlook.Contact contact = (Microsoft.WindowsMobile.PocketOutlook.Contact)sender;

				Logger.Log("DevicePictureChanged " + contact.ToString() + " " + contact.ItemId.ToString());

				if (contact.Picture == null || !(contact.Picture is System.Drawing.Bitmap))
				{
					Logger.Log("Contact.PictureChanged picture is null or not a bitmap", Logger.DebugLevel.Error);
					State.SyncErrorCount++;
					return;
				}

				System.Drawing.Bitmap bmp = (System.Drawing.Bitmap)contact.Picture;
				int hash = Utility.ImageHash(bmp);
				// -1 is treated as a failed hash and counted as an error through the catch.
				if (hash == -1)
				{
					throw new Exception();
				}

                contact.Properties[keyRemotePictureHash] = hash.ToString();

				Hashtable Parameters = BuildParameters(contact);
				syncCache.Add(Parameters);

				contact.Update();
			}
			catch (Exception ex)
			{
				Logger.Log("theContact_PictureChanged", ex);
				State.SyncErrorCount++;
			}
			finally
			{
				try
				{
					EndPictureDownload((Microsoft.WindowsMobile.PocketOutlook.Contact)sender);
				}
				catch (Exception er)
				{
					Logger.Log("DEVICE PICTURE CHANGED VERY BAD EXCEPTION", er);
				}
			}
		}

		/// <summary>
		/// Called when a picture upload fails: it sets the remote hash to "device" so the next
		/// changed-only check uploads again. Notifications are paused while it saves the contact
		/// and are then restored to their earlier value, on or off.
		/// </summary>
		public static void UploadPictureFailed(string contactId)
		{
			try
			{
				bool oldVal = NotificationsOn;
				NotificationsOn = false;
				Microsoft.WindowsMobile.PocketOutlook.Contact contact = new Microsoft.WindowsMobile.PocketOutlook.Contact(new ItemId(Int32.Parse(contactId)));

				lock (contact)
				{
					if (contact != null)
					{
						contact.Properties[keyRemotePictureHash] = devicePicture;
                        contact.Update();
						Logger.Log("Contact.PictureUploadFailed " + contact.ToString());
					}
				}

				Thread.Sleep(1);
				NotificationsOn = oldVal;
			}
			catch (Exception e)
			{
				Logger.Log("Contact.PictureUploadFailed", e);
			}
		}

		/// <summary>
		/// Sends the contact's picture as a "contacts/media" create action and records its hash.
		/// Only bitmaps wider than 10 px are sent; anything else returns true with no upload. With
		/// onlyIfChanged, a null stored hash, the "server" marker or an equal hash also skips the
		/// upload. It returns false only when an exception occurs.
		/// </summary>
		private bool UploadPicture(Microsoft.WindowsMobile.PocketOutlook.Contact theContact, bool onlyIfChanged)
		{
			try
			{
				if (theContact.Picture is System.Drawing.Bitmap && theContact.Picture.Width > 10)
				{
					Hashtable data = new Hashtable();
					data["image"] = theContact.Picture;
					// The uid is sent as an int, and the bitmap object itself is placed in the
					// action data.
					data[keyUid] = Int32.Parse(theContact.ItemId.ToString());

					string myImageHashString = Utility.ImageHash((System.Drawing.Bitmap)theContact.Picture).ToString();

					if (onlyIfChanged)
					{
						string theirImageHashString = "invalid";

						try
						{
							if (theContact.Properties[keyRemotePictureHash] == null)
							{
								// A null hash is treated as nothing to compare against, so no
								// upload happens.
								return true;
							}
							else
							{
								theirImageHashString = Convert.ToString(theContact.Properties[keyRemotePictureHash]);
							}							
						}
						catch
						{
						}

						// if we're expecting a picture but haven't yet seen it from the server
						// leave it be until we do
						if (theirImageHashString == serverPicture)
						{
							return true;
						}

						// The picture is already on the server when the stored hash equals the
						// current one. "device" is the marker from UploadPictureFailed or
						// ClearPrilevioIds, and it forces a re-upload.
						if (myImageHashString == theirImageHashString && theirImageHashString != devicePicture)
						{
							return true;
						}
					}

					Hashtable action = Action.BuildAction("contacts/media", "create", data);
					Action.ActionEventArgs eventArgs = new Action.ActionEventArgs(action);
					OnAction(eventArgs);

					// Record that we uploaded the picture
                    // so that we don't 'upload' it the
                    // next time we see it
                    theContact.Properties[keyRemotePictureHash] = myImageHashString;
                    theContact.Update();
				}
			}
			catch (Exception e)
			{
				Logger.Log("Contact.UploadContactPicture", e);
				return false;
			}

			return true;
		}


		/// <summary>
		/// Handles a create notification from Outlook. Contacts that already carry a prilevio-id
		/// came from the server and are skipped, and a record the sync cache already knows is not
		/// sent again. Otherwise a create action and a forced picture upload follow, and the record
		/// is cached.
		/// </summary>
		private void Create(int itemId)
		{
			try
			{
				// Resetting destroyedCache keeps a later delete of a reused id from being taken as
				// a repeat.
				Contact.destroyedCache = 0;

				Logger.Log("Contact.Create");

				lock (updateLock)
				{
					Microsoft.WindowsMobile.PocketOutlook.Contact contact = GetContact(itemId);

					if (contact == null)
					{
						return;
					}

                    if (contact.Properties.Contains(keyPrilevioId) && contact.Properties[keyPrilevioId] != null)
                    {
                        return;
                    }

					Hashtable SyncRecord = BuildParameters(contact);

					if (!syncCache.Exists(SyncRecord))
					{
						Hashtable action = Action.BuildAction(name, "create", SyncRecord);
						Action.ActionEventArgs eventArgs = new Action.ActionEventArgs(action);
						OnAction(eventArgs);
						syncCache.Add(SyncRecord);
						UploadPicture(contact, false);
					}
				}
			}
			catch (Exception e)
			{
				Logger.Log("Contact.Create " + itemId.ToString(), e);
			}
		}

        /// <summary>
        /// 0 means no suppression, -1 suppresses every notification, and any other value suppresses
        /// notifications for that one item id.
        /// </summary>
        private int ignoreThisId = 0;

        /// <summary>
        /// Maps a server id (prilevio-id) string to a device ItemId string; Reconcile fills it and
        /// updated reads it.
        /// </summary>
        private Hashtable idToUniqueId = new Hashtable();

		/// <summary>
		/// Serialises Create with Update when Update is called from HandleNotification.
		/// </summary>
		private object updateLock = new object();

		private void Update(int itemId)
		{
			Update(itemId, 0);
		}

		/// <summary>
		/// Sends the device contact as an update unless syncCache holds an exactly equal record.
		/// dashId is a server id; when it is non-zero it is added as keyId to link a server-created
		/// record. When the record is already cached, only the picture is checked: a stored hash
		/// that is not "server" and differs from the current image hash forces an upload.
		/// </summary>
		private void Update(int itemId, int dashId)
		{
			try
			{
				Logger.Log("Contact.Update");
				Microsoft.WindowsMobile.PocketOutlook.Contact contact = GetContact(itemId);

				if (contact == null)
				{
					return;
				}

					Hashtable Parameters = BuildParameters(contact);
					
					// ExistsExactly is used here, while Create uses Exists, so an update is held
					// back only by an exact match.
					if (!syncCache.ExistsExactly(Parameters))
					{
						if (dashId != 0)
						{
							// this only gets called when a contact
							// was being added by the server
							// so that after it is added we can
							// set the server id on the device
							Parameters[keyId] = dashId.ToString();
						}

						Hashtable action = Action.BuildAction(name, "update", Parameters);
						Action.ActionEventArgs eventArgs = new Action.ActionEventArgs(action);
						OnAction(eventArgs);
						syncCache.Add(Parameters);

						UploadPicture(contact, true);
					}
					else
					{
						string picCheck = "invalid";
						if (contact.Properties.Contains(keyRemotePictureHash) && contact.Properties[keyRemotePictureHash] != null)
						{
							try
							{
								picCheck = Convert.ToString(contact.Properties[keyRemotePictureHash]);
							}
							catch
							{
							}
						}

						// A pending server download is left alone so the device does not upload a
						// picture it is still waiting for.
						if (picCheck != serverPicture)
						{
							// if the device thinks the picthash is different run uploadpicture
							if( picCheck != Utility.ImageHash((System.Drawing.Bitmap)contact.Picture).ToString()){
								UploadPicture(contact, false);
							}
						}
					}
			}
			catch (Exception e)
			{
				Logger.Log("Contact.Update", e);
			}
		}

		/// <summary>
		/// Holds the last device id deleted, whether the server asked for it or the device reported
		/// it, so the matching delete notification is not sent back.
		/// </summary>
		public static int destroyedCache = 0;

		/// <summary>
		/// Handles a server-side delete. Recording the id first makes Destroy ignore the
		/// notification that contact.Delete raises. A missing uid or a failure returns
		/// Result(false).
		/// </summary>
		public Result destroyed(Hashtable item)
		{
			try
			{
				if (item.ContainsKey(keyUid))
				{
					int itemId = Int32.Parse(item[keyUid].ToString());
					destroyedCache = itemId;
					Microsoft.WindowsMobile.PocketOutlook.Contact contact = GetContact(itemId);
					
					contact.Delete();

					Logger.Log("Contact.destroyed:  " + itemId.ToString());

					return new Result(true);
				}
			}
			catch (Exception e)
			{
				Logger.Log("Contact.destroyed", e);
			}

			return new Result(false);
		}

		/// <summary>
		/// Sends a destroy action for a device deletion, skipped when the id equals destroyedCache.
		/// Only the last id is remembered, so a repeat is caught only when no other delete came in
		/// between.
		/// </summary>
		private void Destroy(int itemId)
		{
			try
			{
				if (itemId == destroyedCache)
				{
					return;
				}

				destroyedCache = itemId;
				
				Hashtable theItem = new Hashtable();
				theItem[keyUid] = itemId.ToString();

				Hashtable action = Action.BuildAction(name, "destroy", theItem);
				Action.ActionEventArgs eventArgs = new Action.ActionEventArgs(action);
				OnAction(eventArgs);
			}
			catch (Exception e)
			{
				Logger.Log("Contact.Destroy", e);
			}
		}

        /// <summary>
        /// Static flag shared by every instance; Initialize sets it after a successful start, and
        /// the sync paths clear it.
        /// </summary>
        public static bool NotificationsOn = false;

		/// <summary>
		/// Turns a device contact into the server's nested Hashtable shape. A server name "a.b"
		/// becomes item["a"]["b"], and "a.]b" becomes a list in item["a"]["b"]. A bare "]b" becomes
		/// a three-slot list filled at the first digit of the client key minus one, so
		/// Email2Address goes in slot 1. The uid and a sync code are added last, and any failure is
		/// rethrown as "BuildParameters failed".
		/// </summary>
		private Hashtable BuildParameters(Microsoft.WindowsMobile.PocketOutlook.Contact itemIn)
		{
			try
			{
				Hashtable item = new Hashtable();

				foreach (DictionaryEntry entry in clientToServerFieldMap)
				{
					if (entry.Key.ToString() == "Picture")
					{
						continue;
					}

                    // Null properties are left out, so they do not reach the server record or its
                    // sync code.
                    if (itemIn.Properties.Contains(entry.Key.ToString()) && itemIn.Properties[entry.Key.ToString()] != null )
					{
						if (entry.Value.ToString().IndexOf(".") != -1)
						{
                            string[] server = entry.Value.ToString().Split(new char[] { '.' });
							if (!item.Contains(server[0]))
							{
								item[server[0].ToString()] = new Hashtable();
							}

							if (server[1].StartsWith("]"))
							{
								string endKey = server[1].Substring(1);

								Hashtable group = (Hashtable)item[server[0]];
								
								if (!group.Contains(endKey))
								{
									group[endKey] = new ArrayList();
								}

								ArrayList list = (ArrayList)group[endKey];
								String key = entry.Key.ToString();

                                // The numbered key goes after the plain one (Home2 after Home), as
                                // SetArrayFields reads the list back.
                                list.Insert(Utility.IndexOfFirstNumber(key) == -1 ? 0 : list.Count, itemIn.Properties[key]);
							}
							else
							{
								Hashtable group = (Hashtable)item[server[0].ToString()];
                                group[server[1].ToString()] = itemIn.Properties[entry.Key.ToString()];
							}
						}
						else
						{
							if (entry.Value.ToString().StartsWith("]"))
							{
								string endKey = entry.Value.ToString().Substring(1);
								
								if (!item.Contains(endKey))
								{
									ArrayList slots = new ArrayList(3);
									slots.Add("");
									slots.Add("");
									slots.Add("");

									item[endKey] = slots;
								}

								ArrayList list = (ArrayList)item[endKey];

								string key = entry.Key.ToString();

								int index = Utility.IndexOfFirstNumber(key);
								// A client key with no digit has no slot in the fixed list and is
								// not stored.
								if(index != -1){
									int arrayIndex = Int32.Parse(key[index].ToString()) - 1;

                                    list[arrayIndex] = itemIn.Properties[key];
								}
							}
							else {
                                item[entry.Value.ToString()] = itemIn.Properties[entry.Key.ToString()];
                            }
						}
					}
				}

				item[keyUid] = itemIn.ItemId.ToString();
				
				SetSyncCode(item);

				// picture-hash is removed only after SetSyncCode has run on the item.
				if(item.ContainsKey(keyPictureHash)){
					item.Remove(keyPictureHash);
				}

				return item;
			}
			catch(Exception e){
                Logger.Log("BuildParameters", e);

                throw new Exception("BuildParameters failed");
			}
		}

        /// <summary>
        /// The sync code is a check value over the record, which Reconcile compares with the
        /// server's copy to detect changes.
        /// </summary>
        private void SetSyncCode(Hashtable item)
        {
            string syncCode = Hash.CreateCheckValue(item);

            item[keySyncCode] = syncCode;
        }

		/// <summary>
		/// Opens a contact by device id under the items collection's lock. It never returns null:
		/// any failure is logged and rethrown as a plain Exception, so callers handle a missing id
		/// in their own catch.
		/// </summary>
		public Microsoft.WindowsMobile.PocketOutlook.Contact GetContact(int id)
		{
			try
			{
				lock (State.outlook.Contacts.Items)
				{
					return new Microsoft.WindowsMobile.PocketOutlook.Contact(new ItemId(id));
				}
			}
			catch (Exception e)
			{
				Logger.Log("Contact.GetContact " + id.ToString(), e);
				throw new Exception();
			}
		}

		private MessageFilter filter = null;
		private SyncCache syncCache;

		/// <summary>
		/// One-time setup. It returns false if already initialized or on any failure, and true
		/// otherwise. Notifications stay off until every step has succeeded.
		/// </summary>
		public bool Initialize(Form applicationForm)
		{
            try
            {
                if (initialized)
                    return false;

                NotificationsOn = false;

                Logger.Log("Contact.Initialize", Logger.DebugLevel.Info);

                // Make sure the custom tracking properties exist
                Microsoft.WindowsMobile.PocketOutlook.Contact dummyContact = State.outlook.Contacts.Items.AddNew();

                if ( !dummyContact.Properties.Contains( keyRemotePictureHash ) )
                {
                    dummyContact.Properties.Add( keyRemotePictureHash );
                }

                if ( !dummyContact.Properties.Contains( keyPrilevioId ) )
                {
                    dummyContact.Properties.Add( keyPrilevioId );
                }

                dummyContact.Update();
                dummyContact.Delete();

                syncCache = new SyncCache();
                syncCache.Initialize(true);

                // Register this application for contact change notifications.
                if (applicationForm != null)
                {
                    // Get the HWND of this application form to register for 
                    // Outlook notifications
                    applicationForm.Capture = true;
                    IntPtr hwnd = GetCapture();
                    applicationForm.Capture = false;

                    RegisterForOutlookNotifications(hwnd);

                    filter = new MessageFilter( new OutlookNotificationDelegate( HandleNotification ) );
                    ApplicationEx.AddMessageFilter( filter );
                }

                // Load server-side to client-side field mapping
                System.IO.StringReader mapReader = new System.IO.StringReader( Resource.ContactFieldMap );
                serverToClientFieldMap = new Hashtable();
                clientToServerFieldMap = new Hashtable();

                string serverField, clientField;
                while ( true )
                {
                    serverField = mapReader.ReadLine();
                    clientField = mapReader.ReadLine();

                    if ( serverField == null || clientField == null )
                        break;

                    serverToClientFieldMap[serverField] = clientField;
                    clientToServerFieldMap[clientField] = serverField;
                }

                // Auto-reset means each Set releases a single waiter in DownloadPicture.
                ContactPhotoDownloadedSignal = new OpenNETCF.Threading.EventWaitHandle( true, OpenNETCF.Threading.EventResetMode.AutoReset );

                if ( ContactPhotoDownloadedSignal == null )
                    return false;

                initialized = true;
                NotificationsOn = true;
                return true;
            }
            catch(Exception e)
            {
                Logger.Log("Contact.Initialize failed", Logger.DebugLevel.Error, e);

                return false;
            }
		}

		/// <summary>
		/// Removing the filter stops notifications reaching HandleNotification.
		/// </summary>
		public override void Close()
		{
			try
			{
				if (filter != null)
				{
					ApplicationEx.RemoveMessageFilter(filter);
					filter = null;
				}
			}
			catch (Exception e)
			{
				Logger.Log("Contact.Close", e);
			}
		}

		// hash of server-side to client-side (device) field mappings
		private static Hashtable serverToClientFieldMap;
		private static Hashtable clientToServerFieldMap;

		public static OpenNETCF.Threading.EventWaitHandle ContactPhotoDownloadedSignal;

        /// <summary>
        /// One of the four monitors held while a picture is set; PictureDownloaded checks whether
        /// it is still held to decide whether it must release the monitors itself.
        /// </summary>
        private static object pictureLock = new Object();

		/// <summary>
		/// Routes Outlook's remote create, change and delete messages to Create, Update and
		/// Destroy. Items named by ignoreThisId, or every item while it is -1, are skipped. Other
		/// message codes are ignored, and failures are only logged.
		/// </summary>
		private void HandleNotification(int Message, IntPtr ItemOID, IntPtr DatabaseOID)
		{
			try
			{
				if (ignoreThisId == -1 || ignoreThisId == ItemOID.ToInt32())
				{
					return;
				}

				switch (Message)
				{

					case MessageFilter.PIM_ITEM_CREATED_REMOTE: // item created

						Create(ItemOID.ToInt32());

						break;

					case MessageFilter.PIM_ITEM_CHANGED_REMOTE: // item changed

						lock (updateLock)
						{
							Update(ItemOID.ToInt32());
						}

						break;

					case MessageFilter.PIM_ITEM_DELETED_REMOTE: // item deleted

						Destroy(ItemOID.ToInt32());

						break;
				}
			}
			catch (Exception e)
			{
				Logger.Log("Contact.HandleNotification", e);
			}
		}
	}
}
