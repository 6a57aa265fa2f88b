using System;
using Microsoft.WindowsMobile.PocketOutlook;

using System.Xml.Serialization;
using System.Collections;

namespace AlvoVik
{
    /// <summary>
    /// This is a base class external portability modules need to extend. It provides
    /// an API that must be implemented to support the Prilevio framework. 
    /// </summary>
    public abstract class Module
    {
        public const string keyNotImplemented = "Not Implemented";
        public const string keyFile = "file";
        public const string keyName = "name";
        public const string keyTime = "timestamp";
        public const string keyEndTime = "end-timestamp";
        public const string keyType = "type";
        public const string keyUid = "unique-id";
        public const string keyUrl = "url";
        public const string keyId = "id";
        public const string keySyncCode = "sync-code";
        public const string keyPhoneNumber = "phone-number";
        public const string keyModule = "module";
        public const string keyLimit = "limit";

        public const string valueTrue = "true";
        public const string valueFalse = "false";
        public const string valueUnknown = "unknown";

        public const string typeBookmark = "bookmark";

        string m_associatedWith;

        public abstract string moduleName { get; }
        bool m_reconciled = false;

        /// <summary>
        /// The user logins. 
        /// These are populated with SetAssociatedWith, which in turn happens by processing the "set_associated_with" action.
        /// </summary>
        public string associatedWith
        {
            get { return m_associatedWith; }
            set
            {
                m_associatedWith = value;
                reconciled = false;
            }
        }

        public bool reconciled
        {
            get { return m_reconciled; }
            set { m_reconciled = value; }
        }

        public string name;

        bool m_initialized = false;
        public bool initialized
        {
            get { return m_initialized; }
            set { m_initialized = value; }
        }

        bool m_enabled = false;
        public bool enabled
        {
            get { return m_enabled; }
            set { m_enabled = value; }
        }

        public virtual void Create() { }

        /// <summary>
        /// The minimum contract requires an Initialize method. This allows the 
        /// agent to initialize modules in the background and check its status later. 
        /// Other operations check initialization of a module as well. 
        /// </summary>
        public virtual bool Initialize()
        {
            initialized = true;
            return true;
        }

        public virtual void Close()
        {
            initialized = false;
        }

        public event Action.ActionEventHandler handler;

        protected void OnAction(Action.ActionEventArgs e)
        {
            if (handler != null)
                handler(null, e);
        }


        public Result set(Hashtable item)
        {
            return new Result(false, keyNotImplemented);
        }

        public Result set(ArrayList items)
        {
            bool ok = true;
            foreach (object item in items)
            {
                // Only elements whose runtime type is exactly Hashtable are passed on; anything
                // else, including a subclass, is skipped. The result is false when any item's own
                // set failed.
                if (item.GetType() == System.Type.GetType("System.Collections.Hashtable"))
                {
                    ok = set((Hashtable)item).Ok && ok;
                }
            }
            return new Result(ok);
        }

        public Result get(Hashtable item)
        {
            return new Result(false, keyNotImplemented);
        }

        public Result all()
        {
            return new Result(false, keyNotImplemented);
        }

        public Result delete(Hashtable item)
        {
            return new Result(false, keyNotImplemented);
        }

        /// <summary>
        /// Obtain a list of records from the server for a given service, retrying 
        /// a few times when the server does not answer. 
        /// </summary>
        /// <param name="module"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static string QueryServer(string module, Hashtable parameters)
        {
            try
            {
                Rest service = new Rest(module, "read", parameters, false);
                // Up to three attempts, with a 10 second pause after each unprocessed one, so a
                // dead server holds the caller for about 30 seconds before the throw below.
                for (int count = 0; count < 3; count++)
                {
                    service.DoHttpRequest();
                    if (service.Processed)
                    {
                        // A processed request with no response body is not retried: it counts as a
                        // sync error and yields "", which the Make*Hashtable parsers treat as an
                        // empty result.
                        if (service.serverResponse != null)
                        {
                            return service.serverResponse;
                        }

                        // Modules where sync matters raise the error count by 20, others by 4. A
                        // failure that ends in the throw below also passes through the catch, so
                        // it adds a second increment.
                        if (Utility.DoesModuleSyncMatter(module))
                            State.SyncErrorCount += 20;
                        else
                            State.SyncErrorCount += 4;
                        Logger.Log("QueryServer, empty server response", Logger.DebugLevel.Error);
                        return "";
                    }
                    Logger.Log("QueryServer, no server response in retry " + count.ToString(), Logger.DebugLevel.Error);
                    System.Threading.Thread.Sleep(10000);
                }
                throw new Exception("QueryServer: no server response " + module);
            }
            catch (Exception exception)
            {
                if (Utility.DoesModuleSyncMatter(module))
                    State.SyncErrorCount += 20;
                else
                    State.SyncErrorCount += 4;

                Logger.Log("QueryServer " + module, exception);
                // The caller gets a bare exception; the module name and the cause are only in the
                // log.
                throw new Exception();
            }
        }

        /// <summary>
        /// Collect every unique-id on the server from the given module and return it in a 
        /// hash table. 
        /// </summary>
        /// <param name="module"></param>
        /// <returns></returns>
        public static Hashtable AllUidsOnServer(string module)
        {
            return AllUidsOnServer(module, null);
        }
        /// <summary>
        /// Returns false and two empty tables when the query or the parsing fails, so callers can
        /// stop instead of treating the server as empty.
        /// </summary>
        public static bool GetServerData(out Hashtable uniqueIdsOnServer, out Hashtable idsDownload, string module, string key)
        {
            try
            {
                Hashtable query = new Hashtable();
                // One query serves two purposes: ids without a unique id become downloads, and
                // unique ids map to their sync code.
                query["fields"] = "id,unique_id,sync_code";
                string xml = QueryServer(module, query);
                idsDownload = MakeIdHashtable(xml);
                uniqueIdsOnServer = MakeUidHashtable(xml, key);
                return true;
            }
            catch (Exception exception)
            {
                Logger.Log("GetServerData " + module, exception);
            }
            idsDownload = new Hashtable();
            uniqueIdsOnServer = new Hashtable();
            return false;
        }
        /// <summary>
        /// When fieldThatWillBeInValue is given, each uid maps to that field's value; the field
        /// name goes to the server with dashes turned into underscores, but the parsed results are
        /// looked up under the name as passed.
        /// </summary>
        public static Hashtable AllUidsOnServer(string module, string fieldThatWillBeInValue)
        {
            try
            {
                Hashtable query = new Hashtable();
                if (fieldThatWillBeInValue != null)
                    query["fields"] = "unique_id," + Utility.DashToUnderscore(fieldThatWillBeInValue);
                else
                    query["fields"] = "unique_id";
                string xml = QueryServer(module, query);
                return MakeUidHashtable(xml, fieldThatWillBeInValue);
            }
            catch (Exception exception)
            {
                Logger.Log(module + ".AllUidsOnServer ", exception);
                throw new Exception();
            }
        }
        public static Hashtable AllNewOnServer(string module)
        {
            try
            {
                Hashtable query = new Hashtable();
                query["fields"] = "id,unique_id,sync_code";
                string xml = QueryServer(module, query);
                return MakeIdHashtable(xml);
            }
            catch (Exception exception)
            {
                Logger.Log("AllNewOnServer " + module, exception);
                throw new Exception();
            }
        }


        public static Hashtable MakeUidHashtable(string xmlFromServer, string field)
        {
            try
            {
                // Any string shorter than two characters, including "", is taken as no records
                // rather than as a parse error.
                if (xmlFromServer.Length < 2)
                    return new Hashtable(); // empty hash
                Hashtable xmlResults = Hash.FromXml(xmlFromServer);
                if (xmlResults == null)
                    return new Hashtable(); // empty hash
                ArrayList parameters = Hash.GetParameters(xmlResults);
                Hashtable uids = new Hashtable();
                foreach (Hashtable p in parameters)
                {
                    // Records with a missing, null or empty unique id are dropped. When the same
                    // uid appears twice, the later value replaces the earlier one.
                    if (p.ContainsKey(keyUid) && p[keyUid] != null && p[keyUid].ToString() != "")
                    {

                        // If the field is absent from a record, the uid is still kept with a null
                        // value, so ContainsKey works as the presence test.
                        if (field != null && p.ContainsKey(field))
                        {
                            uids[p[keyUid].ToString()] = p[field];
                        }
                        else
                        {
                            uids[p[keyUid].ToString()] = null;
                        }
                    }
                }
                Logger.Log("uniqueIdsOnServer count: " + uids.Count);
                return uids;
            }
            catch (Exception exception)
            {
                Logger.Log("Module.MakeUidHashtable", exception);
                throw new Exception();
            }
        }

        public static Hashtable MakeIdHashtable(string xmlFromServer)
        {
            try
            {
                if (xmlFromServer.Length < 2)
                    return new Hashtable(); // empty hash
                Hashtable xmlResults = Hash.FromXml(xmlFromServer);  // { 'id':232, 'unique_id' : 'abc123' }
                if (xmlResults == null)
                    return new Hashtable(); // empty hash
                ArrayList parameters = Hash.GetParameters(xmlResults);
                Hashtable ids = new Hashtable();
                foreach (Hashtable p in parameters)
                {
                    // Only records with an id but no unique id are kept. These are server items
                    // the phone has never linked, so they are treated as new on the server.
                    if (p.ContainsKey(keyId) && p[keyId] != null && p[keyId].ToString() != "")
                    {
                        if (p.ContainsKey(keyUid) && p[keyUid] != null && p[keyUid].ToString() != "")
                        {
                            // it has a unique id
                        }
                        else
                        {
                            // it does not have a unique id
                            ids[p[keyId].ToString()] = null;
                        }
                    }
                }
                Logger.Log("newIdsOnServer count: " + ids.Count);
                return ids;
            }
            catch (Exception exception)
            {
                Logger.Log("Module.MakeUidHashtable", exception);
                throw new Exception();
            }
        }

        /// <summary>
        /// All we know about is the server id. Go get that thing and create a local version of it. 
        /// </summary>
        /// <param name="serverId"></param>
        public void SetFromServer(string serverId, bool itsReallyAnUid)
        {
            try
            {
                Hashtable query = new Hashtable();
                // serverId may be a comma-separated list; it is sent as unique-ids or as ids
                // depending on the flag.
                if (itsReallyAnUid)
                    query["unique-ids"] = serverId;
                else
                    query["ids"] = serverId;
                string xmlFromServer = QueryServer(moduleName, query);
                if (xmlFromServer != null)
                {
                    Hashtable reply = Hash.FromXml(xmlFromServer);
                    // tell it to locally create the object it found on the server
                    Hashtable command = new Hashtable();
                    command[keyModule] = moduleName;
                    command["method"] = "created";
                    // The server reply is keyed by the remote resource name and is handed on as a
                    // "created" command, so the local item gets built through the normal command
                    // path.
                    command["parameters"] = reply[Utility.LocalToRemoteResourceName(moduleName)];
                    ArrayList items = new ArrayList();
                    items.Add(command);
                    Command.Process(items);
                }
            }
            catch (Exception exception)
            {
                Logger.Log("Contact.SetFromServer", exception);
                throw new Exception();
            }
        }

        /// <summary>
        /// Modules that take part in Reconcile have to override this; the base version always
        /// throws, which Reconcile catches and logs.
        /// </summary>
        public virtual ArrayList GetAllClient()
        {
            throw new Exception();
        }

        public void Reconcile(bool clientWinsConflicts, bool useSyncCodes)
        {
            Reconcile(clientWinsConflicts, useSyncCodes, false);
        }

        public void Reconcile(bool clientWinsConflicts, bool useSyncCodes, bool syncAll)
        {
            try
            {
                // A disabled module does nothing and the reconciled flag is left as it is.
                if (!enabled )
                    return;

                Hashtable uniqueIdsOnServer, idsDownload;

                // First look at what happens to be on the server already. 
                if (!GetServerData(out uniqueIdsOnServer, out idsDownload, moduleName, keySyncCode))                
                    return; // we don't know what's on the server -- give up

                ArrayList all = GetAllClient();

                ArrayList toBeCreated = new ArrayList();
                ArrayList toBeUpdated = new ArrayList();
                ArrayList changingNames = new ArrayList();

                bool syncThis;
                bool clientWins;
                foreach (Hashtable client in all)
                {
                    // An item whose unique id is on the server is a candidate for update or
                    // refresh; one that is not there gets created.
                    if (uniqueIdsOnServer.ContainsKey(client[keyUid]))
                    {
                        // test if the client item has changed, and should update server with current content. 
                        clientWins = clientWinsConflicts;
                        // syncThis only stays true when sync codes are used and match, meaning
                        // nothing happens for that item. Every other path sets it to false.
                        syncThis = true;
                        if (useSyncCodes)
                        {
                            string syncCode = "invalid";
                            string hashSyncCode = "alsoinvalid";
                            if (Hash.AssertKey(client, keySyncCode))
                            {
                                syncCode = client[keySyncCode].ToString();
                            }

                            if (uniqueIdsOnServer[client[keyUid]] != null)
                            {
                                hashSyncCode = uniqueIdsOnServer[client[keyUid]].ToString();
                            }

                            // A missing code on either side defaults to two different strings, so
                            // an item lacking a sync code on either side always counts as changed.
                            if (syncCode != hashSyncCode) 
                            { 
                                // 416 makes us go nuts on the special case of server having an empty sync code
                                // when it needs to be updated with the phones sync code
                                // 5381 (the hash of an empty string on the device) is both the initial sync code, and the default sync code (if there is no sync code)
                                // so 5381 is unlikely to occur by design and is relibly the indicator that 
                                // one side doesn't have a sync code.
                                if (moduleName == "speeddial")
                                {
                                    syncThis = false;
                                    // For speeddial the phone wins when the server has the default
                                    // code (emptyCode, "5381.5381" on the device), or has an empty code while the phone's is
                                    // not the default. Otherwise the server copy is fetched. The
                                    // clientWinsConflicts setting is ignored here.
                                    string emptyCode = "".GetHashCode() + "." + "".GetHashCode();
                                    if (hashSyncCode == emptyCode || ((hashSyncCode == "") && (syncCode != emptyCode )))
                                    { 
                                        clientWins = true;
                                    }
                                    else
                                    {
                                        clientWins = false;
                                    }
                                }
                                else 
                                {
                                    syncThis = false;
                                    if (clientWinsConflicts)
                                        clientWins = true;
                                    else
                                        clientWins = false;
                                }
                            }
                        }
                        else
                        {
                            syncThis = false;
                            if (clientWinsConflicts)
                                clientWins = true;
                            else
                                clientWins = false;
                        }

                        if (!syncThis)
                        {
                            if (clientWins)
                            {
                                // Removing the uid marks the item as handled here. Nothing later
                                // in this method reads the table again.
                                uniqueIdsOnServer.Remove(client[keyUid]);
                                toBeUpdated.Add(client);
                            }
                            else
                            {
                                // When the server wins, the item is queued to be pulled by unique
                                // id further down, which replaces the local content.
                                changingNames.Add(client[keyUid].ToString());
                            }
                        }
                    }
                    else
                    {
                        toBeCreated.Add(client);
                    }
                }

                if (toBeCreated != null && toBeCreated.Count > 0)
                {
                    // ChunkItems is called until it returns null, so it must take items out of the
                    // list it is given; otherwise these loops would never end.
                    ArrayList chunk = Utility.ChunkItems(toBeCreated);
                    while (chunk != null)
                    {
                        // Create and update actions go out through the handler event. If no
                        // handler is attached they are silently dropped.
                        Hashtable action = Action.BuildAction(moduleName, "create", chunk);
                        Action.ActionEventArgs args = new Action.ActionEventArgs(action);
                        OnAction(args);

                        chunk = Utility.ChunkItems(toBeCreated);
                    }
                }

                if (toBeUpdated.Count > 0)
                {
                    ArrayList chunk = Utility.ChunkItems(toBeUpdated);
                    while (chunk != null)
                    {
                        Hashtable action = Action.BuildAction(moduleName, "update", chunk);
                        Action.ActionEventArgs args = new Action.ActionEventArgs(action);
                        OnAction(args);

                        chunk = Utility.ChunkItems(toBeUpdated);
                    }
                }

                string idList;
                idList = "";
                // Server items with no unique id are fetched in one request as a comma-separated
                // id list, e.g. ids 12 and 40 give "12,40".
                foreach (DictionaryEntry entry in idsDownload)
                {
                    if (idList.Length > 0)
                        idList += ",";
                    idList += entry.Key.ToString();
                }
                if (idList != "")
                    SetFromServer(idList, false);

                
                idList = "";
                foreach (string uid in changingNames)
                {
                    if (idList.Length > 0)
                        idList += ",";
                    idList += uid;
                }
                if (idList != "")
                    SetFromServer(idList, true);

            }
            catch (Exception exception)
            {
                // All errors stop the pass quietly after logging; items already sent through the
                // handler are not rolled back.
                Logger.Log(moduleName + ".Reconcile", exception);
            }
        }

        protected DateTime lastClientSync;

    }
}
