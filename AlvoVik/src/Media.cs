/*
 * Tracks photo and video files on a Windows CE device and syncs them with a server. Initialize
 * fills static directory lists and starts FileSystemWatchers. A created or qualifying renamed file
 * is filtered by extension and handed to WaitForFile on the thread pool. WaitForFile polls until
 * the file is writable and non-empty, builds an item and sets State.MediaCreatedEvent, which
 * NativeOnMediaCreated turns into a "create" action. Reconcile compares the local item list with
 * server data, uploads unknown files, signals deletions and requests details in batches, while
 * created/updated/destroyed publish server items through State events. MultiPartFormOutputStream
 * writes multipart/form-data bodies, and StringAsNumberReverseComparer orders numeric id strings
 * largest first.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Threading;
using OpenNETCF;
using OpenNETCF.IO;
using OpenNETCF.Threading;
using System.Reflection;
using Microsoft.WindowsCE.Forms;


namespace AlvoVik {
    /// <summary>
    /// Module for media items; Initialize must run before Reconcile, since AllImagesOnDeviceAsItems
    /// walks the static directory list that Initialize builds.
    /// </summary>
    public class Media : Module {
        /// <summary>
        /// Returned as moduleName and passed as the module name when create actions are built.
        /// </summary>
        public const string name = "media";
        public override string moduleName { get { return name; } }
        /// <summary>
        /// Item hashtable keys; keySeconds also feeds the fallback uid and is copied into keyTime,
        /// and keyPrivate holds the privacy flag at the moment an item is built.
        /// </summary>
        public const string keyModifiedAt = "modified-at";
        public const string keyThumbnailUrl = "thumbnail-url";
        public const string keyRotation = "rotation";
        public const string keySeconds = "seconds";
        public const string keyPrivate = "private";
        /// <summary>
        /// Stays null until the first Reconcile fills it from a disk scan; Reconcile reads null as
        /// "first sync". WaitForFile appends to it and created removes avatar and post items from
        /// it.
        /// </summary>
        internal ArrayList itemsClient = null;
        /// <summary>
        /// Becomes true only after a Reconcile runs to completion; from then on Reconcile sends no
        /// delete events for empty server entries and requests far fewer ids.
        /// </summary>
        private bool MediaMetaRetrieved = false;
        /// <summary>
        /// Holds one FileSystemWatcher per watched directory that existed at Initialize; Close
        /// disposes them.
        /// </summary>
        public ArrayList watchers;

        /// <summary>
        /// Static and so shared by every Media instance; holds only directories that got a watcher,
        /// and AllImagesOnDeviceAsItems scans exactly these.
        /// </summary>
        private static ArrayList mediaDirectories;
        /// <summary>
        /// Path fragments matched as plain, case-sensitive substrings by IsMediaDirectoryAllowed.
        /// </summary>
        private static ArrayList mediaDirectoriesExclude;
        /// <summary>
        /// Only the keys of this table are used; they become the alternation in
        /// mediaFileExtensionsRegex.
        /// </summary>
        private static Hashtable mediaFileExtensionsHash;
        private static string mediaFileExtensionsRegex;

        /// <summary>
        /// Unsubscribing with a new delegate works because delegate removal compares target and
        /// method, so it removes the handler Initialize added. The watchers list itself is kept
        /// after disposal.
        /// </summary>
        public override void Close() {
            try {
                this.itemsClient = null;
                State.MediaCreatedEvent.changed -= new StateChangeEventHandler(NativeOnMediaCreated);
                // cleanup file watcher
                if (watchers != null) {
                    foreach (FileSystemWatcher watcher in watchers) {
                        if (watcher != null) {
                            watcher.Dispose();
                        }                        
                    }
                }
            } catch (Exception e) {
                Logger.Log("Media.Close", e);
            }
        }

        /// <summary>
        /// Returns false when already initialized or when setup throws, and true only on the call
        /// that finishes setup. Because initialized is set last, a failed call leaves it false and
        /// a later call rebuilds the static lists from scratch.
        /// </summary>
        public bool Initialize() {
            try {
                if (initialized) return false;
                
                mediaDirectories = new ArrayList();
                mediaDirectoriesExclude = new ArrayList();
                Logger.Log("Media.Initialize", Logger.DebugLevel.Info);
        
                mediaFileExtensionsHash = Hash.HashBuilder(Resource.MediaFileExtensions);
                // Joins the extension keys with "|" and wraps them in parentheses; for keys jpg
                // and mp4 the result is "(jpg|mp4)". Hashtable order varies, which does not matter
                // for an alternation.
                string mediaFileExtensionsRegexBuilder = "";
                foreach (DictionaryEntry kv in mediaFileExtensionsHash) {
                    if (mediaFileExtensionsRegexBuilder == "") {
                        mediaFileExtensionsRegexBuilder += kv.Key.ToString();
                    }
                    else {
                        mediaFileExtensionsRegexBuilder += "|" + kv.Key.ToString();
                    }
                }
                mediaFileExtensionsRegex = "("+mediaFileExtensionsRegexBuilder+")";
                
                ArrayList directoriesToWatch = new ArrayList();
                this.watchers = new ArrayList();
                // The Personal folder path is the base for both per-drive folders. On the root
                // drive "\\" it is used as is; on other drives it is prefixed with "\\" and the
                // drive name, so drive "Storage Card" gives "\\Storage Card" + dcim + "\\My
                // Pictures".
                string dcim = EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolder.Personal);
                string[] cards = EnvironmentEx.GetLogicalDrives();
                foreach(string card in cards) {
                    if (card == "\\") {
                        directoriesToWatch.Add(dcim+"\\My Pictures");
                        directoriesToWatch.Add(dcim+"\\My Videos");
                    }
                    else {
                        directoriesToWatch.Add("\\"+card+dcim+"\\My Pictures");
                        directoriesToWatch.Add("\\"+card+dcim+"\\My Videos");
                        directoriesToWatch.Add("\\"+card+"\\DCIM");
                    }
                }
                // These two are added whenever they exist, apart from the drive list.
                if (System.IO.Directory.Exists("\\Storage Card\\My Pictures")) {
                    directoriesToWatch.Add("\\Storage Card\\My Pictures");
                }
                if (System.IO.Directory.Exists("\\Storage Card\\My Videos")) {
                    directoriesToWatch.Add("\\Storage Card\\My Videos");
                }
                // Only existing directories get a watcher. Each one reports file name changes in
                // all subdirectories, and the per-directory try lets one failing path be logged
                // without stopping the others.
                foreach(string watchDir in directoriesToWatch) {
                    try {
                        if(System.IO.Directory.Exists(watchDir)) {
                            FileSystemWatcher w = new FileSystemWatcher(watchDir,"*.*");
                            w.NotifyFilter = NotifyFilters.FileName;
                            w.IncludeSubdirectories = true;
                            w.EnableRaisingEvents = true;
                            w.Created += new FileSystemEventHandler(NativeCreated);
                            w.Renamed += new RenamedEventHandler(watcher_Renamed);
                            watchers.Add(w);
                            mediaDirectories.Add(watchDir);
                            Logger.Log("Media.Initialize ADDED watch directory "+watchDir);
                        }
                    }
                    catch(Exception e) {
                        Logger.Log("Media.Initialize: exception trying to add watch directory ",e);
                    }

                }
                
                // Any path containing one of these fragments anywhere is refused for upload by
                // Reconcile.
                mediaDirectoriesExclude.Add("\\My Icons");
                mediaDirectoriesExclude.Add("\\UAContents");
                mediaDirectoriesExclude.Add("\\briefcase");
                mediaDirectoriesExclude.Add("\\Templates");
                // Subscribed last, after the watchers exist, so the create action path is ready
                // when the first item is published.
                State.MediaCreatedEvent.changed += new StateChangeEventHandler(NativeOnMediaCreated);
                initialized = true;                
            } catch (Exception e) {
                Logger.Log("Media.Initialize", e);
                return false;
            }
            return true;
        }

        private void RemoteOnMediaUpdated(object sender, StateChangeEventArgs args) {
            Hashtable item = (Hashtable)args.newValue;
            this.created(item);
        }        

        /// <summary>
        /// Runs when State.MediaCreatedEvent gets a new value from WaitForFile; wraps the item in a
        /// "create" action for this module and raises it through OnAction.
        /// </summary>
        private void NativeOnMediaCreated(object sender, StateChangeEventArgs args) {
            Hashtable item = (Hashtable)args.newValue;
            Hashtable action = Action.BuildAction(name, "create", item);
            Action.ActionEventArgs actionArgs = new Action.ActionEventArgs(action);
            OnAction(actionArgs);
        }

        /// <summary>
        /// Returns false as soon as any exclude fragment occurs in the path; "\\My
        /// Documents\\Templates\\a.jpg" is refused, while "\\templates\\a.jpg" passes because
        /// IndexOf is case-sensitive.
        /// </summary>
        public bool IsMediaDirectoryAllowed(string path) {
            foreach (string exclude in mediaDirectoriesExclude) {
                if (path.IndexOf(exclude) != -1) return false;
            }
            return true;
        }
        
        /// <summary>
        /// Returns true when the old name is one of the temporary names that editors and copy tools
        /// rename into the final media file. Only those renames are treated as new files.
        /// </summary>
        private bool IsRenamedVideoFile(RenamedEventArgs e) {
            // Only the file name part of the old path is compared, so the folder does not matter.
            string oldName = Path.GetFileName(e.OldName);
            // "_Temp_.mct" -- camera file temporary file for video saving; don't add this event
            if (oldName == "_Temp_.mct") {
                return true;
            }
            // "MOV78AC.tmp" -- DoubleTwist renaming file while copying
            if ((oldName.StartsWith("MOV")) && (oldName.EndsWith(".tmp"))) {
                return true;
            }
            // "Pain_Temp.vdotemp" -- VideoWave saving old edit into temp file "Pain_Temp.vdotemp" -> "Pain.mp4"
            if ((oldName.EndsWith("Temp.vdotemp"))) {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Renames from any name not recognised above are ignored. A rename "_Temp_.mct" to
        /// "VID01.mp4" is passed on as a Created event for the directory and new name of the final
        /// file.
        /// </summary>
        private void watcher_Renamed(object sender, RenamedEventArgs e) {
            if (!IsRenamedVideoFile(e)) {
                return;
            }
            // The folder and name of the final file are passed on as a Created event.
            string path = Path.GetDirectoryName(e.FullPath);
            string filename = Path.GetFileName(e.FullPath);
            FileSystemEventArgs createdArgs = new FileSystemEventArgs(WatcherChangeTypes.Created, path, filename);
            NativeCreated(sender, createdArgs);
         }

        /// <summary>
        /// The extension is the text after the last dot, lower-cased: "Photo.JPG" gives "jpg". A
        /// name with no dot gives LastIndexOf -1, so the whole name is tested. The check is against
        /// Action.mimeHash, not mediaFileExtensionsHash, and only a matching file is queued with
        /// its full path.
        /// </summary>
        public void NativeCreated(object sender, FileSystemEventArgs e) {
            try {
                // because this notification is triggered DURING a filesystem
                // write event this could propagate locks so we call asynchronously
                string extension = e.Name.Substring(e.Name.LastIndexOf(".")+1);
                extension = extension.ToLower();
                if (Action.mimeHash.Contains(extension)) {
                    Logger.Log("native file create notification: "+e.FullPath);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(WaitForFile), e.FullPath);
                }
            }
            catch (Exception ex) {
                Logger.Log("Media.NativeCreated", ex);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. If the wait runs out, the item is still built and
        /// published; only an application exit stops it without publishing, and any exception drops
        /// the file after logging.
        /// </summary>
        public void WaitForFile(object Filename) {
            try {
                string incomingFile= (string)Filename;

                FileInfo info=new FileInfo(incomingFile);

                int counter = 0;
                // Wait up to 100 times while the file is read-only or still empty.
                while (((info.Attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly || info.Length==0) && (++counter) < 100) {
                    if (State.exitApplication==true) {
                        return;
                    }

                    // For the first 10 seconds check every second, then every 5 seconds.
                    if (counter < 10) {
                        Thread.Sleep(1000);
                    }
                    else {
                        Thread.Sleep(5000);
                    }

                    // Re-read the file info to get the new size and attributes
                    info=new FileInfo(incomingFile);
                }

                // The item records the privacy mode as it is now, the full path, the bare file
                // name and the creation time converted by Utility.Epoch to a string.
                Hashtable item = new Hashtable();
                item[keyPrivate] = State.PrivacyMode ? valueTrue : valueFalse;
                item[keyFile]= incomingFile;
                item[keyName] = Path.GetFileName(incomingFile);
                item[keyTime] = Utility.Epoch(System.IO.File.GetCreationTime(incomingFile)).ToString();
                File.SetUniqueId(item);
                // The item is added to the local list before the event is raised; setting
                // State.MediaCreatedEvent.Value is what reaches NativeOnMediaCreated through the
                // Initialize subscription.
                this.itemsClient.Add(item);
                State.MediaCreatedEvent.Value = item;
            }
            catch (Exception e) {
                Logger.Log("WaitForFile",e);
            }
        }

        /// <summary>
        /// Returns every file under the watched directories whose name ends in a listed extension,
        /// in any case; "IMG_1.JPG" matches "(?i).*\.(jpg|mp4)$". Directories whose lookup result
        /// is not Ok add nothing.
        /// </summary>
        public ArrayList AllImagesOnDeviceAsItems() {
            try {
                ArrayList ret = new ArrayList();
                foreach(string directoryString in mediaDirectories) {
                    // searching for files
                    Hashtable mediaFilesLookUpInfo=new Hashtable();
                    mediaFilesLookUpInfo["regex"]= "(?i).*\\."+mediaFileExtensionsRegex+"$";
                    mediaFilesLookUpInfo["directory"]= directoryString;
                    Result results = File.all(mediaFilesLookUpInfo);

                    if (results.Ok)
                        ret.AddRange(results.results);
                }                
                return ret;
            } catch (Exception e) {
                Logger.Log("Media.AllImagesOnDeviceAsItems",e);
                // The logged error is replaced by a plain Exception, so Reconcile's catch ends
                // that sync run.
                throw new Exception();
            }
        }

        private Hashtable ClientSetImageUrl(Hashtable item) {
            try {
                if (item.ContainsKey("guid")) {
                    string prefix = "http://"+item["bucket"].ToString()+"/media/"+Configuration.UserGuid+"/"+item["guid"].ToString()+"-";
                    item[keyUrl] = prefix+"medium.jpg";
                    item[keyThumbnailUrl] = prefix+"thumb.jpg";
                }
                return item;
            }
            catch (Exception e) {
                Logger.Log("Media.SetImageUrl",e);
                return item;
            }
        }
        
        /// <summary>
        /// When the uid is missing or empty it is built as id + "." + seconds, so id 42 and seconds
        /// 1300000000 give "42.1300000000". The item then gets URLs, keyTime copied from
        /// keySeconds, and goes out on State.RemoteMediaUpdatedEvent.
        /// </summary>
        public void updated(Hashtable item) {
            try {
                if (!item.ContainsKey(keyUid) || item[keyUid].ToString() == "") {
                    item[keyUid] = item[keyId].ToString()+"."+item[keySeconds].ToString();
                }
                item = ClientSetImageUrl(item);
                if (item.ContainsKey(keySeconds)) {
                    item[keyTime] = item[keySeconds];
                }
                State.RemoteMediaUpdatedEvent.Value = item;
            } catch(Exception e) {
                Logger.Log("Media.updated",e);
            }
        }
        
        /// <summary>
        /// Uses the same uid fallback and marks the item with "delete" before publishing it on the
        /// updated event. It has no try, so a missing id or seconds throws to the caller.
        /// </summary>
        public void destroyed(Hashtable item) {
            if (!item.ContainsKey(keyUid) || item[keyUid].ToString() == "") {
                item[keyUid] = item[keyId].ToString()+"."+item[keySeconds].ToString();
            }
            item["delete"] = valueTrue;
            State.RemoteMediaUpdatedEvent.Value = item;
        }
        
        /// <summary>
        /// Handles a media item reported by the server; nothing is done once the application is
        /// exiting.
        /// </summary>
        public void created(Hashtable item) {
            try {
                if (State.exitApplication == true) {
                    return;
                }
                
                // catch case where server sends message about our own files
                // of type "avatar", this happens both in syncing and live
                // editing cases.  We also exclude post case because those
                // are generated from our internal actions.
                if (item.ContainsKey(keyType) && item[keyType] != null) {
                    if (item[keyType].ToString().ToLower() == "avatar" || 
                        item[keyType].ToString().ToLower() == "post") {
                        // ArrayList.Remove compares with Equals, which for a Hashtable is
                        // reference equality, so only the very same item instance is removed from
                        // the local list.
                        this.itemsClient.Remove(item);
                        return;
                    }
                }
                if (!item.ContainsKey(keyUid) || item[keyUid].ToString() == "") {
                    item[keyUid] = item[keyId].ToString()+"."+item[keySeconds].ToString();
                }
                item = ClientSetImageUrl(item);
                Logger.Log("[UI] media created "+item.ToString());
                if (item.ContainsKey(keySeconds)) {
                    item[keyTime] = item[keySeconds];
                }
                // Published on the created event, not the updated one used by updated and
                // destroyed.
                State.RemoteMediaCreatedEvent.Value = item;
            } catch (Exception e) {
                Logger.Log("Media.created",e);
            }
        }

        /// <summary>
        /// Does nothing when the module is disabled or GetServerData fails. Any exception, such as
        /// a non-numeric id reaching the comparer, is logged and ends the run.
        /// </summary>
        public void Reconcile() {
            try {
                if (!enabled) {
                    return;
                }
                Hashtable AllRemoteMedias;
                Hashtable AllNewRemoteMedias;
                if (!GetServerData(out AllRemoteMedias, out AllNewRemoteMedias, this.moduleName, keyId)) return;
                
                bool firstSync = false;
                // The first run scans the disk for existing media and records that it is the first
                // sync.
                if (this.itemsClient == null) {
                    this.itemsClient = AllImagesOnDeviceAsItems();
                    firstSync = true;
                }
                
                ArrayList AllToCreate = new ArrayList();
                ArrayList AllMediaOut = new ArrayList();
                
                // A uid found on the server with an empty value is known but has no id to fetch
                // details by. It is removed from AllRemoteMedias so the purge pass does not treat
                // it as deleted. A uid the server does not have becomes an upload.
                foreach(Hashtable itemClient in this.itemsClient) {
                    if (AllRemoteMedias.ContainsKey(itemClient[keyUid])) {
                        if (AllRemoteMedias[itemClient[keyUid].ToString()] != null && AllRemoteMedias[itemClient[keyUid].ToString()].ToString() == "") {
                            AllRemoteMedias.Remove(itemClient[keyUid]);
                            if (!firstSync) {
                                continue;
                            }
                        }
                    }
                    else {
                        AllToCreate.Add(itemClient); 
                    }
                }
                // Each upload candidate is refused if its path is excluded and skipped if its size
                // is not below State.maxUploadedFileSize; the rest get the current privacy flag
                // and are raised as "create" actions.
                foreach(Hashtable item in AllToCreate) {
                    if (IsMediaDirectoryAllowed(item[keyFile].ToString())) {
                        FileInfo info = new FileInfo(item[keyFile].ToString());
                        if (info.Length < State.maxUploadedFileSize) {
                            item[keyPrivate] = State.PrivacyMode ? valueTrue : valueFalse;
                            Hashtable action = Action.BuildAction(name, "create", item);
                            Action.ActionEventArgs actionArgs = new Action.ActionEventArgs(action);
                            OnAction(actionArgs);
                        }
                        else {
                            Logger.Log("Media:  skipping large file "+item[keyFile].ToString());
                        }
                    }
                }
                Logger.Log("purging deleted start");
                // Non-empty values are ids queued for detail requests. Empty or null values are
                // uids that matched no local file in the loop above, and they become delete
                // events, but only while MediaMetaRetrieved is still false.
                foreach (DictionaryEntry kv in AllRemoteMedias) {
                    // Returning here leaves MediaMetaRetrieved false, so the next run repeats the
                    // first-run behaviour.
                    if (State.stopSyncing == true) {
                        return;
                    }
                    if (kv.Value != null && kv.Value.ToString() != "") {
                        AllMediaOut.Add(kv.Value.ToString());
                    }
                    else {
                        if (!this.MediaMetaRetrieved) {
                            Hashtable itemReturn = new Hashtable();
                            itemReturn["delete"] = valueTrue;
                            itemReturn[keyUid] = kv.Key.ToString();
                            State.RemoteMediaUpdatedEvent.Value = itemReturn;
                        }
                    }
                    
                }

                Logger.Log("purging deleted end");
                // Keys of the second table are treated as ids and queued alongside the first.
                foreach (DictionaryEntry kv in AllNewRemoteMedias) {
                    if (kv.Key != null) AllMediaOut.Add(kv.Key.ToString());
                }                
                string idList = "";
                int itemCount = 0;
                int counter = 0;
                
                // Limit on ids requested: 250 on the first full run, 10 later. Since itemCount++
                // tests the old value, the loop breaks after id number photoCount + 2, so 252 ids,
                // then 12, at most.
                int photoCount = 250;
                if (this.MediaMetaRetrieved) photoCount = 10;
                Logger.Log("photo count: "+photoCount.ToString());
                // Sorting largest number first means the cap keeps the highest ids.
                AllMediaOut.Sort(new StringAsNumberReverseComparer());
                for(int i=0;i<AllMediaOut.Count;i++) {
                    if (State.stopSyncing == true) {
                        return;
                    }
                    if (idList.Length > 0) {
                        idList = idList+",";
                    }
                    idList = idList+AllMediaOut[i].ToString();
                    
                    // Ids are sent as comma-joined lists of 50; 252 ids give five lists of 50 and
                    // a final list of 2 sent after the loop.
                    if ((++counter) >= 50) {
                        SetFromServer(idList,false);
                        counter = 0;
                        idList = "";
                    }
                    if (itemCount++ > photoCount)
                        break;
                }
                if (idList != "" && !State.stopSyncing) {
                    SetFromServer(idList, false);
                }
            
                // Reached only when no stop request and no exception interrupted the run.
                this.MediaMetaRetrieved = true;
            } catch (Exception e) {
                Logger.Log(moduleName+".Reconcile", e);
            }
        }

        public Result set(Hashtable item) {
            // Always reports failure; this module does not change items through set.
            return new Result(false);
        }
    } // class Media

    
    /// <summary>
    /// Orders strings by their integer value, largest first: "9", "100", "25" sort to "100", "25",
    /// "9". A string that is not an int, or is out of int range, makes int.Parse throw.
    /// </summary>
    public class StringAsNumberReverseComparer : IComparer
    {
        int IComparer.Compare(object a, object b)
        {
            int c = int.Parse(a.ToString());
            int d = int.Parse(b.ToString());
            if (c<d)
                return 1;
            if (c > d)
                return -1;
            return 0;
        }
    }

    
    /// <summary>
    /// This class can be used to upload files from a device to a server that is configured to 
    /// receive multi-part file uploads. 
    /// </summary>
    public class MultiPartFormOutputStream {
        /// <summary>
        /// Target stream for every part; this class writes to it but never closes it.
        /// </summary>
        private Stream os = null;
        private String boundary = null;
        /// <summary>
        /// Multipart lines end in CRLF, and each part delimiter line is "--" followed by the
        /// boundary.
        /// </summary>
        private static string NEWLINE = "\r\n";
        private static string PREFIX = "--";

        /// <summary>
        /// Creates a new multi-part stream attached for output to the parameter stream using the parameter boundary marker
        /// </summary>
        public MultiPartFormOutputStream(Stream os, String boundary) {
            if (os == null) throw new Exception("Output stream is required.");
            if (boundary == null || boundary.Length == 0) throw new Exception("Boundary stream is required.");
            this.os = os;
            this.boundary = boundary;
        }
        
        /// <summary>
        /// Writes a boolean field with the specified name and value
        /// </summary>
        public void writeField( String name, bool value ) {
            // Convert.ToString gives "True" or "False" for a bool.
            writeField(name, Convert.ToString(value));
        }
        /// <summary>
        /// Writes a double field with the specified name and value
        /// </summary>
        public void writeField( String name, Double value ) {
            // Convert.ToString formats the number with the current culture, so the decimal
            // separator follows the device settings.
            writeField(name, Convert.ToString(value));
        }
        /// <summary>
        /// Writes a float field with the specified name and value
        /// </summary>
        public void writeField( String name, float value ) {
            writeField(name, Convert.ToString(value));
        }
        /// <summary>
        /// Writes a long field with the specified name and value
        /// </summary>
        public void writeField( String name, long value ) {
            writeField(name, Convert.ToString(value));
        }
        /// <summary>
        /// Writes an int field with the specified name and value
        /// </summary>
        public void writeField( String name, int value ) {
            writeField(name, Convert.ToString(value));
        }
        /// <summary>
        /// Writes an char field with the specified name and value
        /// </summary>
        public void writeField( String name, char value ) {
            writeField(name, Convert.ToString(value));
        }
        /// <summary>
        /// Counts characters, which match the bytes written because the ASCII encoder writes one
        /// byte per character.
        /// </summary>
        public int getWriteFieldSize(String name, String value) {
            if (name == null) throw new Exception("Name cannot be null or empty.");
            if (value == null) value = "";
            // Counts what writeField writes: the prefix, boundary, the Content-Disposition header
            // with the quoted name, the value and four line breaks of two characters each.
            int total=0;
            total += PREFIX.Length;
            total += boundary.Length;
            total += NEWLINE.Length;
            total += "Content-Disposition: form-data; name=\"".Length;
            total += name.Length;
            total += "\"".Length;
            total += NEWLINE.Length;
            total += NEWLINE.Length;
            total += value.Length;
            total += NEWLINE.Length;
            return total;
        }
        /// <summary>
        /// Writes a string field to the stream
        /// </summary>
        public void writeField(String name, String value ) {
            // A null value is written as an empty field. The part is "--" + boundary, CRLF, the
            // Content-Disposition line, a blank line, then the value and CRLF; any non-ASCII
            // character is written as "?".
            if (name == null) throw new Exception("Name cannot be null or empty.");
            if (value == null) value = "";
            ASCIIEncoding a = new ASCIIEncoding();
            byte[] bytes = a.GetBytes(PREFIX);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(boundary);

            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(NEWLINE);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes("Content-Disposition: form-data; name=\"");
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(name);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes("\"");
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(NEWLINE);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(NEWLINE);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(value);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(NEWLINE);
            os.Write(bytes, 0, bytes.Length);
             
        }
        
        /// <summary>
        /// Writes a file's contents to the output stream
        /// </summary>
        public void writeFile(String name, String mimeType, String fileName, Stream input ) {
            // The header adds the quoted file name and, only when mimeType is not null, a
            // Content-Type line; a blank line then separates it from the raw file bytes.
            if (input == null) throw new Exception("Input stream cannot be null.");
            if (fileName == null || fileName.Length == 0) throw new Exception("File name cannot be null or empty.");
            ASCIIEncoding a = new ASCIIEncoding();
            byte[] bytes = a.GetBytes(PREFIX);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(boundary);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(NEWLINE);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes("Content-Disposition: form-data; name=\"");
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(name);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes("\"; filename=\"");
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(fileName);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes("\"");
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(NEWLINE);
            os.Write(bytes, 0, bytes.Length);
            if (mimeType != null) {
                bytes = a.GetBytes("Content-Type: ");
                os.Write(bytes, 0, bytes.Length);
                bytes = a.GetBytes(mimeType);
                os.Write(bytes, 0, bytes.Length);
                bytes = a.GetBytes(NEWLINE);
                os.Write(bytes, 0, bytes.Length);
            }
            bytes = a.GetBytes(NEWLINE);
            os.Write(bytes, 0, bytes.Length);
            // Copies the input in 128 KB chunks until Read returns 0, sleeping 1 ms after each
            // chunk to give other threads time.
            byte[] data = new byte[131072];
            int nRead = 0;
            while (true) {
                nRead = input.Read(data, 0, data.Length);
                if (nRead == 0) {
                    break;
                }
                os.Write(data, 0, nRead);
                Thread.Sleep(1);
            }
			try
			{
				// The input is closed only after a complete copy; a failure to close is logged and
				// the trailing CRLF is still written.
				input.Close();
			}
			catch(Exception e)
			{
				Logger.Log("MultiPartFormOutputStream", e);
			}
            bytes = a.GetBytes(NEWLINE);
            os.Write(bytes, 0, bytes.Length);
        }
        
        /// <summary>
        /// Does nothing.
        /// </summary>
        public void flush() {
        }

        /// <summary>
        /// Closes the multi-part stream and writes the necessary bytes to the output stream to
        /// set them up for their final form posting.
        /// </summary>
        public void close() {
            // write final boundary
            ASCIIEncoding a = new ASCIIEncoding();
            // Writes "--" + boundary + "--" and CRLF, the closing delimiter; it belongs after the
            // last part and leaves the underlying stream open.
            byte[] bytes = a.GetBytes(PREFIX);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(boundary);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(PREFIX);
            os.Write(bytes, 0, bytes.Length);
            bytes = a.GetBytes(NEWLINE);
            os.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Gets the configured boundary that is used to mark the stream contents with
        /// </summary>
        public String getBoundary() {
            return boundary;
        }

        /// <summary>
        /// Creates a default boundary marker to use in the muti-part stream. Uses current ticks in the date
        /// string so that the chance of a collision is minimized
        /// </summary>
        public static String createBoundary() {
            // Twenty dashes plus the current tick count; the delimiter lines written by the part
            // methods add two more leading dashes.
            return "--------------------" + DateTime.Now.Ticks.ToString();
        }

        /// <summary>
        /// Gets the content-type string suitable for the multi-part stream with the given boundary
        /// </summary>
        public static String getContentType(String boundary) {
            // The value for the request Content-Type header; it must use the same boundary given
            // to the constructor, or the parts cannot be found.
            return "multipart/form-data; boundary=" + boundary;
        }
    }

}
