/*
 * Queues outgoing server requests and sends them to the server from one background dispatcher
 * thread; it also opens the authenticated session they depend on. Callers build a request table
 * with BuildAction and hand it to Submit, which puts media work in a low-priority list and
 * everything else in a high-priority queue, then wakes the dispatcher. Initialize must run first:
 * it creates both queues and starts Dispatcher, which only sends while State.Authenticated is set
 * and State.syncing is clear. DoAuthenticate posts the login package, and NewSession stores the
 * returned session and push settings. A new session clears both queues before asking Command for
 * an update.
 */
using System;
using System.Text;
using System.Collections;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Threading;
using System.Windows.Forms;

namespace AlvoVik
{
    /// <summary>
    /// This class stores requests to server in its queue and then 
    /// sends them to the server communications layer when requested.
    /// </summary>
    public class Action
    {
        public Action() { }

        /// <summary>
        /// Adds up Rest.Size over whichever group is asked for: items named "media" plus, in the
        /// low-priority list, "contacts/media" in any case, or all other items. For example, a
        /// high-priority "media" item of 100 and a low-priority "Contacts/Media" item of 50 give
        /// 150 with onlyMedia true and 0 with it false. Each collection is locked while it is read,
        /// and a collection that Initialize has not created yet counts as 0.
        /// </summary>
        public int QueueSize(bool onlyMedia) {
            int totalSize = 0;
            if (highPriorityActions != null) {
                lock (highPriorityActions) {
                    foreach (Rest rest in highPriorityActions) {
                        if (rest.RestName() == "media") {
                            if (onlyMedia) totalSize += rest.Size;
                        } else {
                            if (!onlyMedia) totalSize += rest.Size;
                        }
                    }
                }
            }
            if (lowPriorityActions != null) {
                lock (lowPriorityActions) {
                    foreach (Rest rest in lowPriorityActions) {
                        if (rest.RestName() == "media" || rest.RestName().ToLower() == "contacts/media") {
                            if (onlyMedia) totalSize += rest.Size;
                        } else {
                            if (!onlyMedia) totalSize += rest.Size;
                        }
                    }
                }
            }
            return totalSize;
        }

        public int TotalQueueCount()
        {
            return QueueCount() + MediaQueueCount();
        }

        /// <summary>
        /// QueueCount counts the high-priority queue and MediaQueueCount counts the low-priority
        /// list. Both return 0 before Initialize has created them.
        /// </summary>
        public int QueueCount()
        {
            if (highPriorityActions == null) return 0;
            else return highPriorityActions.Count;
        }

        public int MediaQueueCount()
        {
            if (lowPriorityActions == null) return 0;
            else return lowPriorityActions.Count;
        }

        /// <summary>
        /// Any value starting with "http", including "https" addresses, becomes both the connection
        /// URL and the authentication URL. Null or any other value puts both back to the built-in
        /// default.
        /// </summary>
        public static void SetDevServer(string url) {
            if (url != null && url.StartsWith("http")) {
                connectionUrl = url;
                authenticationUrl = url;
            } else {
                connectionUrl = "https://api.service.example";
                authenticationUrl = "https://api.service.example";
            }
        }

        /// <summary>
        /// Writes a single &lt;session&gt; element with no XML declaration. Device, carrier and
        /// platform details come first, then login, password and, when it is set, the device guid.
        /// A missing device id is sent as "unknown".
        /// </summary>
        private static string BuildAuthenticationPackage() {
            Logger.Log("Action.BuildAuthenticationPackage");
            string DeviceId = "unknown";
            try {
                DeviceId = Utility.GetDeviceID();            
            } catch (Exception e) {
                Logger.Log("Action.BuildAuthenticationPackage", e);
            }

            StringBuilder authPackage = new StringBuilder();
            try {
                StringWriter writer = new StringWriter(authPackage);            
                XmlTextWriter x = new XmlTextWriter(writer);
                x.WriteStartElement("session");
                // The optional fields share one try block, so one failing lookup skips only the
                // optional fields after it. Login and password are still written.
                try {
                    x.WriteElementString("unique-device-id", DeviceId);
                    x.WriteElementString("carrier", Statistics.Get("carrier"));
                    x.WriteElementString("common-language-runtime-version", Statistics.Get("common-language-runtime-version"));
                    x.WriteElementString("has-camera", Statistics.Get("has-camera"));
                    x.WriteElementString("oem-string", Statistics.Get("oem-string"));
                    x.WriteElementString("operating-system-version", Statistics.Get("operating-system-version"));
                    x.WriteElementString("platform-name", Statistics.Get("platform-name"));
                    string number = Utility.GetPhoneNumber();
                    // phone-number is left out entirely when no number is available, rather than
                    // sent empty.
                    if (number != null) {
                        x.WriteElementString("phone-number", number);
                    }
                } catch (Exception e) {
                    Logger.Log("Action.BuildAuthenticationPackage on optional fields", e);
                }

                x.WriteElementString("login", State.login);
                x.WriteElementString("password", State.GetPassword());
                // device_guid is sent only once a non-empty guid has been stored, for example by
                // an earlier NewSession.
                if (Configuration.deviceGuid != null && Configuration.deviceGuid.Length > 0) {
                    x.WriteElementString("device_guid", Configuration.deviceGuid);
                }

                x.WriteEndElement();

            } catch (Exception e) {
                Logger.Log("Action.BuildAuthenticationPackage on required fields", e);
                // A failure while writing the required fields reaches the caller only as a bare
                // Exception. The details appear only in the log entry above.
                throw (new Exception());
            }
            
            // An empty builder means nothing was written, which is treated as a failure.
            if (authPackage.Length == 0) {
                throw (new Exception("unable to build authentication package"));
            } else {
                return authPackage.ToString();
            }
        }

        public static string authToken;
        /// <summary>
        /// Holds valueSessionInvalid until NewSession stores the server's id. Every failed attempt
        /// in DoAuthenticate sets it back.
        /// </summary>
        public static string sessionId = "invalid";
        public const string keyModule = "module";
        public const string keyMethod = "method";
        public const string keyMessage = "message";
        public const string keyParameters = "parameters";
        public const string keyUid = "unique-id";
        public const string keyId = "id";
        public const string keyUpdateUrl = "update-url";
        public const string keyType = "type";
        public const string valueSessionInvalid = "invalid";

        public static string connectionUrl = "https://api.service.example";
        public static string authenticationUrl = "https://api.service.example";

        /// <summary>
        /// FIFO of non-media Rest items. Dispatcher sends it before anything in the low-priority
        /// list.
        /// </summary>
        private static Queue highPriorityActions;

        /// <summary>
        /// Media Rest items. Dispatcher takes them one at a time in rotating order, using
        /// lowPriorityActionsIndex as its cursor.
        /// </summary>
        private static ArrayList lowPriorityActions;
        private static int lowPriorityActionsIndex;

        /// <summary>
        /// Makes sure only one thread runs the body of DoAuthenticate at a time.
        /// </summary>
        private static object authenticatingLock = new Object();

        /// <summary>
        /// Returns at once if an attempt is already running. With fAsync the work runs on a
        /// thread-pool thread; otherwise the caller blocks until the attempt ends.
        /// </summary>
        public static void Authenticate(bool fAsync) {
            if (State.Authenticating) return;
            
            if (fAsync) {
                ThreadPool.QueueUserWorkItem(new WaitCallback(DoAuthenticate));
            } else {
                DoAuthenticate(null);
            }
        }

        /// <summary>
        /// Skips the attempt when one is already running, when Decider does not allow connecting,
        /// or when banned is set. Otherwise it posts the package to authenticationUrl +
        /// "/sessions". A 200 reply goes to NewSession. Any other status, and any WebException that
        /// carries a response, leaves the client unauthenticated, and error replies are passed on
        /// to HandleServerError.
        /// </summary>
        public static void DoAuthenticate(object thing) {
            if (State.Authenticating) return;
            if (!Decider.OkToConnect()) return;

            lock (authenticatingLock) {
                if (banned) return;
                if (sessionId != valueSessionInvalid) {
                    Logger.Log("old behaviour would have blocked authenticating");
                }
                // Set inside the lock so that callers who check it first return early. The finally
                // block below clears it whatever happens.
                State.Authenticating = true;
                HttpWebRequest theRequest = null;
                string authPackage = "";
                try {
                    /// get rid of earlier push session
                    Command.Disconnect();

                    /// Build authentication package.
                    authPackage = BuildAuthenticationPackage();
                    // UTF-8, the encoding of an XML body without a declaration, so characters outside
                    // ASCII in the login or password reach the server as typed.
                    UTF8Encoding encoding = new UTF8Encoding();
                    Byte[] encodedBytes = encoding.GetBytes(authPackage);

                    /// Create a web request that will be used 
                    /// to authenticate the user.
                    string uri = authenticationUrl + "/sessions";
                    Logger.Log(uri);
                    theRequest = (HttpWebRequest)WebRequest.Create(uri);
                    theRequest.UserAgent = State.userAgent;
                    theRequest.ContentType = "application/xml";
                    theRequest.Method = "POST";
                    theRequest.Accept = "application/xml";
                    theRequest.AllowWriteStreamBuffering = true;
                    // Redirects are not followed. A redirect reply therefore arrives with a non-OK
                    // status and goes down the failure branch.
                    theRequest.AllowAutoRedirect = false;
                    Stream authStream = theRequest.GetRequestStream();
                    authStream.Write(encodedBytes, 0, encodedBytes.Length);
                    authStream.Close();
                    
                    /// Send the WebRequest
                    Logger.Log("Action.Authenticate GetResponse");
                    HttpWebResponse theWebResponse = (HttpWebResponse)theRequest.GetResponse();
                    // Only 200 counts as success. Any other status that arrives without an
                    // exception marks the client unauthenticated and invalidates the session.
                    if (theWebResponse.StatusCode == HttpStatusCode.OK) {
                    
                        XmlDocument xmld = new XmlDocument();

                        Logger.Log("Action.Authenticate GetResponseStream");
                        StreamReader sr = new StreamReader(theWebResponse.GetResponseStream());
                        StringBuilder responseContent = new StringBuilder(sr.ReadToEnd());
                        theWebResponse.Close();

                        NewSession(responseContent.ToString());

                    } else {
                        Logger.Log("Action.Authenticate failed " + theWebResponse.StatusCode.ToString() );
                        theWebResponse.Close();
                        State.Authenticated = false;
                        sessionId = valueSessionInvalid;
                    }
                } catch (WebException e) {
                    // HttpWebRequest raises a WebException for error statuses. Its Response, when
                    // present, holds the status and the body that HandleServerError needs.
                    sessionId = valueSessionInvalid;
                    try { 
                        Logger.Log("Action.Authenticate WebException " + e.Response.ToString(), Logger.DebugLevel.Error);                        
                    } catch {
                        Logger.Log("Action.Authenticate WebException", e);
                    }
                    
                    if (e.Response != null) {               
                        string statusCode = "";                        
                        // Uses the first three characters of the "Status" header as the code. If
                        // the header is missing the code stays empty, and HandleServerError falls
                        // through to its default case.
                        try { statusCode = e.Response.Headers["Status"].Substring(0, 3); } catch {}
                        // A closed connection whose message mentions 503 is treated as a 503, so
                        // State.ServerUnavailable is still set.
                        if (e.Status == WebExceptionStatus.ConnectionClosed && e.Message.IndexOf("503") != -1) {
                            statusCode = "503";
                        }

                        string serverResponse = "";
                        try {
                            StreamReader sr = new StreamReader(e.Response.GetResponseStream());
                            StringBuilder content = new StringBuilder(sr.ReadToEnd());
                            serverResponse = content.ToString();
                            sr.Close();
                            e.Response.Close();
                        } catch {}
                        HandleServerError(statusCode, serverResponse);
                    }

                } catch (Exception e) {
                    Logger.Log("Action.Authenticate exception", e);
                                   
                } finally {
                    // Runs on every path, including the early returns from handlers that ban the
                    // client, so a later Authenticate call is not blocked.
                    State.Authenticating = false;
                } 
            }       
        }

        /// <summary>
        /// session-id, push-host and push-port are required. If any is missing, nodeList[0] is null
        /// and the outer catch only logs it. Values already assigned, such as sessionId, keep their
        /// new contents, but State.Authenticated is not set. The remaining elements are optional,
        /// and each has its own catch.
        /// </summary>
        private static void NewSession(string serverResponse) {
            try {
                XmlDocument xmld = new XmlDocument();
                xmld.LoadXml(serverResponse);

                XmlNodeList nodeList = xmld.GetElementsByTagName("session-id");
                Action.sessionId = nodeList[0].InnerXml;
                nodeList = xmld.GetElementsByTagName("push-host");
                Configuration.PushHost = nodeList[0].InnerText;
                nodeList = xmld.GetElementsByTagName("push-port");
                Configuration.PushPort = Int32.Parse(nodeList[0].InnerText);
                try {
                    nodeList = xmld.GetElementsByTagName("client-update");
                    NewVersionString = nodeList[0].OuterXml;
                } catch {
                    // it's ok to have no update
                }

                try {
                    nodeList = xmld.GetElementsByTagName("device-log-file");
                    // Only the exact text "true" turns on the device log upload; any other text
                    // turns it off.
                    Configuration.deviceLogfile = ((nodeList[0].InnerText == "true") ? true : false);
                } catch (Exception) {
                    // it's ok to have no log to upload
                }

                try {
                    nodeList = xmld.GetElementsByTagName("device-guid");
                    // During a resync conflict (set by Handle422 before it calls this method), the
                    // server's device guid goes into State.ResyncGuid, and the stored
                    // Configuration.deviceGuid is left unchanged.
                    if (State.ResyncStatus == State.ResyncState.Conflicted) {
                        State.ResyncGuid = nodeList[0].InnerText;
                    } else {
                        Configuration.deviceGuid = nodeList[0].InnerText;
                    }
                } catch (Exception) {
                    // has not been migrated over to new DB yet
                }

                try {
                    nodeList = xmld.GetElementsByTagName("user-guid");
                    Configuration.UserGuid = nodeList[0].InnerText;
                } catch (Exception) {
                    Logger.Log("Authenticate no user guid");
                    Configuration.UserGuid = "";
                }                            
                // Shows the update prompt. NewVersionString is cleared afterwards so a later
                // session does not show an old prompt again.
                if (NewVersionString != null) {
                    HandleUpdatedClient(NewVersionString);
                    NewVersionString = null;
                }
                Logger.Log("Authenticated as " + State.login + " pushserver: " + Configuration.PushHost + ":" + Configuration.PushPort.ToString());
                Logger.Log("SessionID received");
                
                State.AuthenticationFailed = false;
                State.Authenticating = false;
                State.Authenticated = true;

                State.reconciled = false;

                // Drops everything queued under the previous session before Command.Update starts
                // new work.
                ClearQueue();
                
                Command.Update();

            } catch (Exception e) {
                Logger.Log("Action.NewSession", e);
            }

        }

        /// <summary>
        /// Maps the HTTP status to client state. 401 marks the credentials as rejected, 503 marks
        /// the server as unavailable, and 403 and 422 read the response body. Every other code,
        /// including an empty one, only clears State.Authenticated.
        /// </summary>
        private static void HandleServerError(string statusCode, string serverResponse) {
            try {
                Logger.Log("Action.Authenticate " + statusCode + " " + serverResponse, Logger.DebugLevel.Error);
                switch(statusCode) {
                    case "403":
                        Handle403(serverResponse);
                        break;
                    case "401":
                        State.Authenticated = false;
                        State.AuthenticationFailed = true;
                        break;
                    case "422":
                        Handle422(serverResponse);
                        break;
                    case "500":
                        State.Authenticated = false;
                        break;
                    case "503":
                        State.ServerUnavailable = true;
                        State.Authenticated = false;
                        break;
                    default:                        
                        State.Authenticated = false;
                        break;
                }
            } catch (Exception e) {
                Logger.Log("Action.HandleServerError", e);
            }
        }

        /// <summary>
        /// Expects a body shaped as session/previously-synced/contacts. It stores that count as the
        /// server's contact total and opens the session from the same body. If any part is missing
        /// the cast or lookup throws, the exception is only logged, and no session is opened.
        /// </summary>
        private static void Handle422(string serverResponse) {
            try {
                Logger.Log("Handle422 " + serverResponse);
                Hashtable table = Hash.FromXml(serverResponse);
                Hashtable session = (Hashtable) table["session"];
                Hashtable previouslySynced = (Hashtable) session["previously-synced"];
                string countAsString = previouslySynced["contacts"].ToString();
                State.CountContactsServer = Int32.Parse(countAsString);
                
                // Must be set before NewSession so that the device guid goes to State.ResyncGuid.
                // Submit also ignores every item until the status returns to Ok.
                State.ResyncStatus = State.ResyncState.Conflicted;

                NewSession(serverResponse);
            } catch (Exception e) {
                Logger.Log("Action.Handle422", e);
            }
        }

        /// <summary>
        /// Outer XML of the client-update element, saved by NewSession and cleared once
        /// HandleUpdatedClient has run.
        /// </summary>
        private static string NewVersionString;
        /// <summary>
        /// Shows the server's message, or a built-in default when it sends none. The modal box
        /// blocks the authenticating thread while authenticatingLock is held.
        /// </summary>
        private static void HandleUpdatedClient(string content) {
            try {
                Hashtable table = Hash.FromXml(content);
                Hashtable wrapper = (Hashtable)table["client-update"];

                string updateUrl = "";
                string message = "There is a new version of Prilevio ready.  Would you like to install it now?";
                
                if (wrapper.ContainsKey(keyUpdateUrl)) {
                    updateUrl = wrapper[keyUpdateUrl].ToString();
                }
                if (wrapper.ContainsKey(keyMessage)) {
                    message = wrapper[keyMessage].ToString();
                }

                DialogResult result = System.Windows.Forms.MessageBox.Show(message, "Prilevio Message", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                // Only choosing OK when an update URL was sent opens the browser and bans further
                // logins. Cancelling, or a reply without a URL, leaves the new session active.
                if (result == DialogResult.OK && updateUrl != "") {
                    Utility.OpenBrowser(wrapper[keyUpdateUrl].ToString());
                    banned = true;
                    State.AuthenticatedEvent.Trigger();
                }

            } catch (Exception) {
                Logger.Log("Action.HandleUpdatedClient");
            }

        }

        /// <summary>
        /// Once set, DoAuthenticate returns without connecting. Nothing shown here clears it.
        /// </summary>
        public static bool banned = false;

        /// <summary>
        /// Expects errors/error in the body. Whatever the user chooses, and even if parsing fails,
        /// the finally block bans the client and raises AuthenticatedEvent.
        /// </summary>
        private static void Handle403(string content) {
            try {
                Hashtable table = Hash.FromXml(content);
                Hashtable errors = (Hashtable)table["errors"];
                Hashtable error = (Hashtable)errors["error"];

                string updateUrl = "";
                string message = "";
                
                if (error.ContainsKey(keyUpdateUrl)) {
                    updateUrl = error[keyUpdateUrl].ToString();
                }
                if (error.ContainsKey(keyMessage)) {
                    message = error[keyMessage].ToString();
                }

                // A 403 without a message is handled as a fatal error rather than shown as an
                // empty dialog.
                if (message == "") {
                    Logger.Log("Handle403 Server returned response without message", Logger.DebugLevel.Error);
                    FatalError();
                    return;
                }

                DialogResult result = System.Windows.Forms.MessageBox.Show(message, "Prilevio Message", System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1);
                if (result == DialogResult.OK && updateUrl != "") {
                    Utility.OpenBrowser(error[keyUpdateUrl].ToString());
                }

            } catch (Exception) {
                Logger.Log("Action.Handle403");
            
            } finally {
                banned = true;
                State.AuthenticatedEvent.Trigger();
            }

        }

        /// <summary>
        /// Informs the user, then bans the client and raises AuthenticatedEvent, the same way the
        /// 403 path does.
        /// </summary>
        private static void FatalError() {
            System.Windows.Forms.MessageBox.Show("Prilevio has encountered a problem and is unable to continue.  Please try again later or visit service.example for customer support.", "Sorry");
            banned = true;
            State.AuthenticatedEvent.Trigger();
        }

        /// <summary>
        /// Creates both queues before starting the dispatcher thread, because Dispatcher reads
        /// their Count without checking for null. Returns false if any step throws, in which case
        /// sessionId is not reset.
        /// </summary>
        public bool Initialize() {
            try {
                Logger.Log("Action.Initialize");
                // Installs a process-wide policy that accepts a certificate only when its
                // validation problem code is 0.
                ServicePointManager.CertificatePolicy = new TrustAllCertificatePolicy();
                mimeHash = Hash.HashBuilder(Resource.mimeMap);
                highPriorityActions = new Queue();
                lowPriorityActions = new ArrayList();

                dispatcherThread = new Thread(new ThreadStart(Dispatcher));

                dispatcherThread.Start();

            } catch (Exception) {
                return false;
            }

            sessionId = valueSessionInvalid;

            return true;
        }

        public static Hashtable mimeHash;

        /// <summary>
        /// Wraps the single parameter table in a one-element list, so the table always stores its
        /// parameters as an ArrayList.
        /// </summary>
        public static Hashtable BuildAction(string module, string method, Hashtable parameters) {
            ArrayList param_array = new ArrayList();
            param_array.Add(parameters);
            return BuildAction(module, method, param_array);
        }

        /// <summary>
        /// Fills module and method. The parameters key is left out when parameters is null, and
        /// Submit then reads it back as null.
        /// </summary>
        public static Hashtable BuildAction(string module, string method, ArrayList parameters) {
            Hashtable action = new Hashtable();
            action[keyMethod] = method;
            action[keyModule] = module;
            if (parameters != null) {
                action[keyParameters] = parameters;
            }
            return action;
        }

        public static void ClearQueue(string restName) {
            throw (new NotSupportedException());
        }

        public static void FailItem(Rest item) {
        }

        /// <summary>
        /// Empties the high-priority queue. Each "contacts/media" item in the low-priority list
        /// counts one sync error and reports its picture upload as failed, then the list is cleared
        /// and the new length is published. Before Initialize the lock on a null collection throws,
        /// and the exception is only logged.
        /// </summary>
        public static void ClearQueue() {
            try {
                lock (highPriorityActions) {
                    highPriorityActions.Clear();
                }
                Logger.Log("Action.ClearQueue count now " + highPriorityActions.Count.ToString());
                lock (lowPriorityActions) {
                    foreach (Rest rest in lowPriorityActions) {
                        if (rest.RestName() == "contacts/media") {
                            State.SyncErrorCount += 1;
                            string id = rest.UniqueId();
                            if (id != null) Contact.UploadPictureFailed(id);
                        }
                    }
                    lowPriorityActions.Clear();
                }
                State.QueueLengthEvent.Value = State.QueueLength;

            } catch (Exception e) {
                Logger.Log("Action.ClearQueue", e);
            }
        }

        public delegate void ActionEventHandler(object sender, ActionEventArgs e);

        /// <summary>
        /// Carries one request table from BuildAction to Submit.
        /// </summary>
        public class ActionEventArgs : EventArgs {
            public Hashtable item;
            public ActionEventArgs(Hashtable itemIn) {
                item = itemIn;
            }
        }

        /// <summary>
        /// Modules ending in "media" go to the low-priority list and need
        /// Decider.OkForMediaChangeEvents; all others go to the high-priority queue and need
        /// Decider.OkForStandardChangeEvents. If Decider refuses, or a resync is in progress, the
        /// item is dropped rather than kept for later.
        /// </summary>
        public static void Submit(object sender, ActionEventArgs e) {
            try {
                /// We are doing resync, ignore all updates 
                /// until reconciliation is complete
                if (State.ResyncStatus != State.ResyncState.Ok) return;
                   
                /// is this a media request?
                bool fHighPri = true;                
                if (e.item[keyModule].ToString().EndsWith("media")) {
                    fHighPri = false;
                    /// ok to send media?
                    if (!Decider.OkForMediaChangeEvents()) return;

                } else {                    
                    /// ok to send everything else?
                    if (!Decider.OkForStandardChangeEvents()) return;
                }

                /// ok..  whatever it is...  we are ok to send it.
                Rest rest = new Rest((string)e.item[keyModule], (string)e.item[keyMethod], (ArrayList)e.item[keyParameters], false);                

                if (fHighPri) {
                    lock (highPriorityActions) {
                        highPriorityActions.Enqueue(rest);
                    }
                    State.QueueLengthEvent.Value = State.QueueLength;
                    Logger.Log("Action.Submit enqueued 1 HIGH priority item. Queue length is " + highPriorityActions.Count);
                } else {
                    lock (lowPriorityActions) {
                        lowPriorityActions.Add(rest);
                    }
                    State.QueueLengthEvent.Value = State.QueueLength;
                    Logger.Log("Action.Submit added 1 LOW priority item. list length is " + lowPriorityActions.Count);
                }
                
                // Wakes the dispatcher if it is blocked waiting on an empty queue.
                Signal.restDispatcher.Set();

            } catch (Exception exception) {
                Logger.Log("Action.Submit exception: ", exception);
            }
        }
        private static Thread dispatcherThread;

        /// <summary>
        /// Runs until State.exitApplication is set. Each pass sends high-priority items until that
        /// queue is empty, then sends at most one media item, then either waits for Submit's signal
        /// when both queues are empty or loops again. Any exception in a pass is logged after a
        /// 10-second pause.
        /// </summary>
        public static void Dispatcher() {
            Thread.CurrentThread.Priority = ThreadPriority.Normal;
            while (!State.exitApplication) {
                try {
                    /// Send anything that's been queued as long as technically
                    /// possible -- this allows normal behaviours to not be clobbered
                    /// when someone has chosen to do something expensive
                    bool fNeedToSleep = false;
                    // Leaves the loop to sleep while the client is not authenticated or a sync is
                    // running. Queued items stay in place until then.
                    while (highPriorityActions.Count > 0 && !State.exitApplication) {
                        if (!State.Authenticated || State.syncing) {
                            fNeedToSleep = true;
                            break;
                        }
                        if (highPriorityActions.Count > 0) {
                            Rest action = null;
                            lock (highPriorityActions) {
                                action = (Rest)highPriorityActions.Dequeue();
                                // The flag is set as soon as an item is taken, so if DoHttpRequest
                                // throws, the loop still pauses 10 seconds before the next item.
                                // Only a success clears it, so the next item can go at once.
                                fNeedToSleep = true;
                            }
                            try {
                                Logger.Log("Action.Dispatcher: trying high priority item: " + action.ToString());
                                if (action.DoHttpRequest()) {
                                    action.Processed = true;
                                    fNeedToSleep = false;
                                    State.QueueLengthEvent.Value = State.QueueLength;
                                    Logger.Log("Processed high priority item.");
                                } else {
                                    /// failed operation, if ok to retry, reenqueue it
                                    /// decider is low on power maybe
                                    Logger.Log("Action.Dispatch: high priority item failed, retrying");
                                    action.Processed = false;
                                    // Because of the post-increment, an item with RetryCount
                                    // starting at 0 is requeued after failures 1 to 5, so it gets
                                    // six attempts. Requeued items go to the back of the queue.
                                    if (action.RetryCount++ < 5) {
                                        Logger.Log("Action.Dispatch requeueing high pri item");
                                        lock (highPriorityActions) {
                                            highPriorityActions.Enqueue(action);
                                        }
                                    } else {
                                        Logger.Log("Action.Dispatch giving up on high pri item", Logger.DebugLevel.Error);
                                        // A failed item whose module matters for sync counts four
                                        // errors; any other failed item counts one.
                                        if (Utility.DoesModuleSyncMatter(action.RestName())) {
                                            State.SyncErrorCount += 4;
                                        } else {
                                            State.SyncErrorCount += 1;
                                        }
                                    }
                                    fNeedToSleep = true;
                                }
                            } catch (Exception e) {
                                Logger.Log("Action.Dispatch exception: ", e);
                            }                            
                        }

                        if (fNeedToSleep) {
                            Thread.Sleep(10000);
                            fNeedToSleep = false;
                        }
                    }

                    /// clear sleep flag regardless
                    fNeedToSleep = false;

                    /// Send whatever media is lurking in the low priority queue
                    /// if the power is ok
                    if (!State.Authenticated || State.syncing) {
                        fNeedToSleep = true;

                    } else if (lowPriorityActions.Count > 0 && Decider.OkForLargeTransfers()) {
                        Rest action = null;
                        lock (lowPriorityActions) {
                            // Wraps the cursor when it runs past the end. After RemoveAt the
                            // cursor still moves on by one, which skips the item that slid into
                            // the freed slot. For example, with [A,B,C] at 0 it takes A, and the
                            // next pass takes C from [B,C].
                            if (lowPriorityActionsIndex >= lowPriorityActions.Count) lowPriorityActionsIndex = 0;
                            action = (Rest) lowPriorityActions[lowPriorityActionsIndex];
                            lowPriorityActions.RemoveAt(lowPriorityActionsIndex++);
                        }
                        fNeedToSleep = true;
                        // Counted before sending. With RetryCount starting at 0, the item is
                        // re-added after failures 1 to 4 and dropped on the fifth, so it gets five
                        // attempts.
                        action.RetryCount++;

                        try {
                            if (action.DoHttpRequest()) {
                            
                                action.Processed = true;
                                fNeedToSleep = false;
                                State.QueueLengthEvent.Value = State.QueueLength;
                                Logger.Log("Processed low priority rest action: " + action.ToString());
                            } else {
                                /// failed operation, if ok to retry, reenqueue it
                                /// decider is low on power maybe
                                if (action.RetryCount < 5) {                                    
                                    // A failed media item goes back to the end of the list so that
                                    // other items get their turn first.
                                    action.Processed = false;
                                    lock (lowPriorityActions) {
                                        lowPriorityActions.Add(action);
                                    }
                                    Logger.Log("Dispatcher:  low priority item failed " + action.ToString());
                                } else {
                                    State.QueueLengthEvent.Value = State.QueueLength;
                                    Logger.Log("Dispatcher: giving up on item after retry limit hit: " + action.ToString());
                                    // When it is dropped for good, a contact picture upload counts
                                    // one sync error and its contact is told that the upload
                                    // failed.
                                    if (action.RestName() == "contacts/media") {
                                        State.SyncErrorCount += 1;
                                        string id = action.UniqueId();
                                        if (id != null) Contact.UploadPictureFailed(id);
                                    }
                                }
                                fNeedToSleep = true;
                            }
                        } catch (Exception e) {
                            Logger.Log("Action.dispatch exception: SHOULD NOT GET HERE", e);
                        }
                    }

                    // Pauses 10 seconds after a failed media send, or while sending is blocked by
                    // authentication or sync.
                    if (fNeedToSleep) Thread.Sleep(10000);

                    // With both queues empty, the client is marked reconciled only when no sync is
                    // running or stopped, no errors have been counted and it is authenticated.
                    // When errors remain it raises SyncFailedEvent instead. Then the thread blocks
                    // on Signal.restDispatcher until Submit or another caller sets it.
                    if (lowPriorityActions.Count == 0 && highPriorityActions.Count == 0 && !State.exitApplication) {
                        if (!State.syncing && State.SyncErrorCount == 0 && !State.stopSyncing && State.Authenticated) {
                            State.reconciled = true;
                            Logger.Log("Dispatcher setting reconciled to true");
                        }
                        if (!State.syncing && !State.reconciled && State.SyncErrorCount > 0 && State.Authenticated) {
                            Logger.Log("Dispatcher triggering SyncFailedEvent");
                            State.SyncFailedEvent.Trigger();
                        }
                        /// This will block until the phone is vibrated or a sync is requested by some other means.
                        Signal.restDispatcher.WaitOne();

                    } else {
                        // Work is still queued, so the loop yields briefly instead of waiting for
                        // the signal.
                        Thread.Sleep(1);
                    }

                } catch (Exception e) {
                    // The pause stops a pass that keeps failing from spinning the thread.
                    Thread.Sleep(10000);
                    Logger.Log("Action.Dispatch", e);
                }
            }
            Logger.Log("Dispatcher thread closed");
        }
    }
}
